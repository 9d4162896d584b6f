/*
 * Offset-and-size pairs that locate postings and sections within the output.
 */
namespace CalligraphyVectorBuilder;

internal readonly record struct PostingInfo(long Offset, int Count);

internal readonly record struct SectionInfo(ulong Offset, ulong Length);
