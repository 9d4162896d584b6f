/*
 * Persists ProcessedShardData as binary files under a shards folder in the work directory, one
 * file per source image. Each file is named by the uppercase hex SHA-1 of the lowercased relative
 * path and sits in a subfolder named by its first two hex characters. A file begins with a magic
 * number and version, then holds the source description, the image metrics and a length-prefixed
 * sample payload, and Save and Load must keep the same field order and widths. TryLoadCurrent
 * accepts a file only while the source length and ticks still match and the payload reports Bezier
 * data.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CalligraphyVectorBuilder;

internal sealed class ShardStore
{
    private const uint ShardMagic = 0x31524653; // "SFR1"
    /// <summary>
    /// Load and TryReadSource reject a file with any other version value.
    /// </summary>
    private const ushort ShardVersion = 1;

    private readonly string _shardRoot;

    public ShardStore(string workDirectory)
    {
        _shardRoot = Path.Combine(workDirectory, "shards");
        Directory.CreateDirectory(_shardRoot);
    }

    public IEnumerable<string> EnumerateShardPaths()
    {
        // Guards against the folder having been removed after construction, since enumerating a
        // missing folder throws.
        if (!Directory.Exists(_shardRoot))
        {
            return Array.Empty<string>();
        }

        // The search recurses because shards sit in two-character hash subfolders, and leftover
        // .bin.tmp files do not match the pattern.
        return Directory.EnumerateFiles(_shardRoot, "*.bin", SearchOption.AllDirectories);
    }

    public bool TryLoadCurrent(SourceImageInfo source, out ProcessedShardData? shard)
    {
        var shardPath = GetShardPath(source.RelativePath);
        shard = null;
        if (!File.Exists(shardPath))
        {
            return false;
        }

        try
        {
            var loaded = Load(shardPath);
            // A change in the source file's size or timestamp since the shard was written makes
            // the shard stale, so it is not reused.
            if (loaded.Source.SourceLength != source.SourceLength || loaded.Source.SourceTicks != source.SourceTicks)
            {
                return false;
            }

            // A shard whose payload lacks Bezier data is also treated as not current.
            if (!SampleBinarySerializer.HasBezierData(loaded.SampleData))
            {
                return false;
            }

            shard = loaded;
            return true;
        }
        catch
        {
            // Any read or format error, such as a truncated file or a wrong magic number, counts
            // as no usable shard.
            return false;
        }
    }

    public bool TryLoadByRelativePath(string relativePath, out ProcessedShardData? shard)
    {
        var shardPath = GetShardPath(relativePath);
        shard = null;
        if (!File.Exists(shardPath))
        {
            return false;
        }

        try
        {
            // Unlike TryLoadCurrent, this runs no staleness or payload check, so any file that
            // parses is returned.
            shard = Load(shardPath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool TryReadSource(string path, out SourceImageInfo? source)
    {
        source = null;
        try
        {
            // The path is a shard file path, such as one from EnumerateShardPaths, not a relative
            // source path. Only the header and source fields are read, and the rest of the file is
            // left unread.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(stream, Encoding.UTF8);

            var magic = reader.ReadUInt32();
            var version = reader.ReadUInt16();
            if (magic != ShardMagic || version != ShardVersion)
            {
                return false;
            }

            source = ReadSource(reader);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool DeleteByRelativePath(string relativePath)
    {
        var shardPath = GetShardPath(relativePath);
        if (!File.Exists(shardPath))
        {
            return false;
        }

        try
        {
            File.Delete(shardPath);
            return true;
        }
        catch
        {
            // False is returned both when no file exists and when the delete throws, for example
            // on a locked file.
            return false;
        }
    }

    public void Save(ProcessedShardData shard)
    {
        var shardPath = GetShardPath(shard.Source.RelativePath);
        var directory = Path.GetDirectoryName(shardPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The data is written to a sibling .tmp file first and only then moved into place, so an
        // interrupted write leaves no half-written file at the real path.
        var tempPath = shardPath + ".tmp";
        using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new BinaryWriter(stream, Encoding.UTF8))
        {
            writer.Write(ShardMagic);
            writer.Write(ShardVersion);
            WriteSource(writer, shard.Source);
            // Width, Height and RingCount are cast to ushort without a check, so values above
            // 65535 wrap; for example, 70000 is stored as 4464.
            writer.Write((ushort)shard.Width);
            writer.Write((ushort)shard.Height);
            writer.Write(shard.BoundingBox.Left);
            writer.Write(shard.BoundingBox.Top);
            writer.Write(shard.BoundingBox.Right);
            writer.Write(shard.BoundingBox.Bottom);
            writer.Write(shard.BlackPixelCount);
            writer.Write(shard.PixelChecksum);
            writer.Write(shard.ContourChecksum);
            writer.Write((ushort)shard.RingCount);
            // This length prefix tells Load exactly how many payload bytes to read back.
            writer.Write(shard.SampleData.Length);
            writer.Write(shard.SampleData);
            writer.Flush();
        }

        // File.Move without the overwrite flag throws if the target exists, so the old shard is
        // deleted first.
        if (File.Exists(shardPath))
        {
            File.Delete(shardPath);
        }

        File.Move(tempPath, shardPath);
    }

    public ProcessedShardData Load(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new BinaryReader(stream, Encoding.UTF8);

        var magic = reader.ReadUInt32();
        var version = reader.ReadUInt16();
        if (magic != ShardMagic || version != ShardVersion)
        {
            throw new InvalidOperationException($"分片格式无效：{path}");
        }

        var source = ReadSource(reader);
        // The fields are read in exactly the order and widths Save writes them.
        var width = reader.ReadUInt16();
        var height = reader.ReadUInt16();
        var boundingBox = new RectangleU16(
            reader.ReadUInt16(),
            reader.ReadUInt16(),
            reader.ReadUInt16(),
            reader.ReadUInt16());
        var blackPixelCount = reader.ReadInt32();
        var pixelChecksum = reader.ReadUInt32();
        var contourChecksum = reader.ReadUInt32();
        var ringCount = reader.ReadUInt16();
        var sampleLength = reader.ReadInt32();
        // ReadBytes returns a shorter array instead of throwing when the file ends early, so a
        // truncated payload comes back short.
        var sampleData = reader.ReadBytes(sampleLength);

        return new ProcessedShardData(
            source,
            width,
            height,
            boundingBox,
            blackPixelCount,
            pixelChecksum,
            contourChecksum,
            ringCount,
            sampleData);
    }

    private string GetShardPath(string relativePath)
    {
        // Because ComputeHash lowercases the path, paths that differ only in letter case map to
        // the same shard file; a hash starting 3F lands in shards/3F/.
        var hash = ComputeHash(relativePath);
        return Path.Combine(_shardRoot, hash[..2], hash + ".bin");
    }

    private static string ComputeHash(string text)
    {
        var bytes = SHA1.HashData(Encoding.UTF8.GetBytes(text.ToLowerInvariant()));
        return Convert.ToHexString(bytes);
    }

    private static void WriteSource(BinaryWriter writer, SourceImageInfo source)
    {
        // Write(string) writes a length-prefixed UTF-8 string and throws on null. ReadSource reads
        // these eight fields back in this same order.
        writer.Write(source.FullPath);
        writer.Write(source.RelativePath);
        writer.Write(source.Character);
        writer.Write(source.Font);
        writer.Write(source.Artist);
        writer.Write(source.FileName);
        writer.Write(source.SourceLength);
        writer.Write(source.SourceTicks);
    }

    private static SourceImageInfo ReadSource(BinaryReader reader)
    {
        var fullPath = reader.ReadString();
        var relativePath = reader.ReadString();
        var character = reader.ReadString();
        var font = reader.ReadString();
        var artist = reader.ReadString();
        var fileName = reader.ReadString();
        var sourceLength = reader.ReadInt64();
        var sourceTicks = reader.ReadInt64();
        return new SourceImageInfo(
            fullPath,
            relativePath,
            character,
            font,
            artist,
            fileName,
            sourceLength,
            sourceTicks);
    }
}
