/*
 * Plain settable classes for configuration values. Under System.Text.Json default options, the
 * lower-camel property names must match JSON keys exactly and case-sensitively. A key that is
 * absent leaves a string property null and an int property at 0, so blackThreshold and
 * transparentGridOutputLimit read as 0 when omitted.
 */
using System.Text.Json;
namespace CalligraphyVectorBuilder
{
internal sealed class AssetPreloadConfigFile
{
	public string? sourceDirectory { get; set; }
	public string? workDirectory { get; set; }
	public int blackThreshold { get; set; }
}
internal sealed class AttachConfigFile
{
	public string? inputCsvPath { get; set; }
	public string? sourceDirectory { get; set; }
	public string? vectorJsonDirectory { get; set; }
	public string? outputDirectory { get; set; }
	public string? titleRootPath { get; set; }
	public string? vectorEventLogPath { get; set; }
}
internal sealed class AttachTestConfigFile
{
	public string? titleRootPath { get; set; }
	public string? sourceDirectory { get; set; }
	public string? attachTestJsonDirectory { get; set; }
	public string? grayFilledDirectory { get; set; }
	public string? transparentFilledDirectory { get; set; }
	public int blackThreshold { get; set; }
	public int transparentGridOutputLimit { get; set; }
}
}
