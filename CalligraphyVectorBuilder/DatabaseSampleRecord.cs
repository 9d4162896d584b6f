/*
 * Holds one sample's database row: the constructor copies text fields and image metrics from a
 * processed shard, runs the artist through ArtistNameMapper, and records the shard's path.
 */
namespace CalligraphyVectorBuilder;

internal sealed class DatabaseSampleRecord
{
    public DatabaseSampleRecord(ProcessedShardData shard, string shardPath)
    {
        Character = shard.Source.Character;
        Font = shard.Source.Font;
        // Only Artist is normalized; the other text fields keep the shard's values.
        Artist = ArtistNameMapper.Map(shard.Source.Artist);
        FileName = shard.Source.FileName;
        RelativePath = shard.Source.RelativePath;
        Width = shard.Width;
        Height = shard.Height;
        BoundingBox = shard.BoundingBox;
        RingCount = shard.RingCount;
        PixelChecksum = shard.PixelChecksum;
        ContourChecksum = shard.ContourChecksum;
        ShardPath = shardPath;
    }

    public string Character { get; }

    public string Font { get; }

    public string Artist { get; }

    public string FileName { get; }

    public string RelativePath { get; }

    public int Width { get; }

    public int Height { get; }

    public RectangleU16 BoundingBox { get; }

    public int RingCount { get; }

    public uint PixelChecksum { get; }

    public uint ContourChecksum { get; }

    public string ShardPath { get; }

    /// <summary>
    /// The settable members start at their defaults and must be filled in later: the string pool
    /// ids, a per-sample sequence number, and the offsets and lengths of the contour and Bezier
    /// data blocks.
    /// </summary>
    public ushort SampleSequence { get; set; }

    public int CharacterStringId { get; set; }

    public int FontStringId { get; set; }

    public int ArtistStringId { get; set; }

    public int FileNameStringId { get; set; }

    public int RelativePathStringId { get; set; }

    public int ContourSampleDataLength { get; set; }

    public int BezierSampleDataLength { get; set; }

    public long ContourSampleDataOffset { get; set; }

    public long BezierSampleDataOffset { get; set; }
}
