using System;
namespace CalligraphyVectorBuilder
{
public sealed class BatchInvalidImageControlException : Exception
{
	public bool Skipped { get; }
}
}
