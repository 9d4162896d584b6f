using System.Security.Cryptography;
using System.Text.Json;
namespace CalligraphyVectorBuilder
{
internal static class StartupMode
{
}
}
