/*
 * Shared helpers: a palette quantizer, a partial bitmap file loader with a nested Constants class,
 * and a table pairing internal mode names with display names.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Management;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
namespace CalligraphyVectorBuilder
{
internal static class BitmapPaletteQuantizer
{
}
internal static partial class BitmapFileLoader
{
	public static class Constants
	{
	}
}
internal static class ModeDisplayNames
{
	/// <summary>
	/// Each tuple pairs an internal name with the text shown for it.
	/// </summary>
	private static readonly (string InternalName, string DisplayName)[] Mappings;
}
}
