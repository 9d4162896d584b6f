/*
 * Exception for an image that failed during a batch run; besides the message and inner cause, it
 * records whether that image was skipped automatically.
 */
using System;
namespace CalligraphyVectorBuilder
{
/// <summary>批量处理时图片无法读取，已等待人工处理后结束该图片的处理。</summary>
public sealed class BatchInvalidImageControlException : Exception
{
	/// <summary>
	/// The message and inner exception go to the base Exception unchanged.
	/// </summary>
	public BatchInvalidImageControlException(string message, bool skipped, Exception innerException)
		: base(message, innerException)
	{
		Skipped = skipped;
	}
	/// <summary>true：已自动跳过该图片，进度移到下一张；false：等待期间请求了暂停，进度停在该图片，继续时重新读取。</summary>
	public bool Skipped { get; }
}
}
