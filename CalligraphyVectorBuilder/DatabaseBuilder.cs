using System.Text;

namespace CalligraphyVectorBuilder;

internal sealed class DatabaseBuilder
{
    public DatabaseBuilder(ShardStore shardStore)
    {
        _shardStore = shardStore;
    }

    /// <summary>合并时因损坏或无法读取而跳过的分片数。</summary>
    public int SkippedShardCount { get; private set; }

    /// <summary>
    /// Writes two databases from the same sorted samples. They share the string pool, the tables
    /// and the sample id lists, and differ only in the sample index and the sample data.
    /// </summary>
    public void Build(string contourOutputPath, string bezierOutputPath)
    {
        // Sort order matters here: a sample's position in this list is its sample index in every
        // posting list and in the index section.
        List<DatabaseSampleRecord> samples = LoadSamples();
        if (samples.Count == 0)
        {
            throw new InvalidOperationException("没有可用于合并的有效分片。");
        }

        // Needs samples sorted by character, font and artist, so that each group is contiguous.
        AssignSampleSequences(samples);

        // Every string is added before the pool is serialized. Later GetOrAdd calls in the table
        // builders only find existing ids, so no string ends up missing from the pool section.
        StringPoolBuilder stringPool = new StringPoolBuilder();
        foreach (DatabaseSampleRecord sample in samples)
        {
            sample.CharacterStringId = stringPool.GetOrAdd(sample.Character);
            sample.FontStringId = stringPool.GetOrAdd(sample.Font);
            sample.ArtistStringId = stringPool.GetOrAdd(sample.Artist);
            sample.FileNameStringId = stringPool.GetOrAdd(sample.FileName);
            sample.RelativePathStringId = stringPool.GetOrAdd(sample.RelativePath);
        }

        byte[] stringPoolSection = stringPool.Serialize();
        byte[] sampleIdListSection = BuildSampleIdListSection(
            samples,
            out Dictionary<string, PostingInfo> characterPostings,
            out Dictionary<string, PostingInfo> fontPostings,
            out Dictionary<string, PostingInfo> artistPostings);

        byte[] characterTableSection = BuildCharacterTable(samples, stringPool, characterPostings);
        byte[] fontTableSection = BuildNamePostingTable(
            samples.Select(item => item.Font).Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal),
            stringPool,
            fontPostings);
        byte[] artistTableSection = BuildNamePostingTable(
            samples.Select(item => item.Artist).Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal),
            stringPool,
            artistPostings);

        // Lengths must be known before offsets are computed. The shard files are read again in
        // WriteDatabase, so they must not change in between.
        PopulateSampleDataLengths(samples);

        // Sample data is laid out back to back in sample order. For lengths 10, 0 and 25 the
        // offsets are 0, 10 and 10, and the total is 35.
        long contourOffset = 0;
        foreach (DatabaseSampleRecord sample in samples)
        {
            sample.ContourSampleDataOffset = contourOffset;
            contourOffset += sample.ContourSampleDataLength;
        }

        long bezierOffset = 0;
        foreach (DatabaseSampleRecord sample in samples)
        {
            sample.BezierSampleDataOffset = bezierOffset;
            bezierOffset += sample.BezierSampleDataLength;
        }

        byte[] contourSampleIndexSection = BuildSampleIndexSection(samples, false);
        byte[] bezierSampleIndexSection = BuildSampleIndexSection(samples, true);

        WriteDatabase(
            contourOutputPath,
            (uint)VectorLibraryKind.Contour,
            stringPoolSection,
            characterTableSection,
            fontTableSection,
            artistTableSection,
            sampleIdListSection,
            contourSampleIndexSection,
            contourOffset,
            samples,
            shardData => SampleBinarySerializer.ExtractContourSampleData(shardData));

        WriteDatabase(
            bezierOutputPath,
            (uint)VectorLibraryKind.Bezier,
            stringPoolSection,
            characterTableSection,
            fontTableSection,
            artistTableSection,
            sampleIdListSection,
            bezierSampleIndexSection,
            bezierOffset,
            samples,
            shardData => SampleBinarySerializer.ExtractBezierSampleData(shardData));
    }

    private List<DatabaseSampleRecord> LoadSamples()
    {
        List<DatabaseSampleRecord> samples = new List<DatabaseSampleRecord>();
        foreach (string shardPath in _shardStore.EnumerateShardPaths())
        {
            try
            {
                ProcessedShardData shard = _shardStore.Load(shardPath);
                // Shards without Bezier data are left out silently and do not count towards
                // SkippedShardCount.
                if (!SampleBinarySerializer.HasBezierData(shard.SampleData))
                {
                    continue;
                }

                samples.Add(new DatabaseSampleRecord(shard, shardPath));
            }
            catch
            {
                // Any failure to load a shard counts as one skipped shard, and the merge goes on.
                SkippedShardCount++;
            }
        }

        samples.Sort((left, right) =>
        {
            int compare = StringComparer.Ordinal.Compare(left.Character, right.Character);
            if (compare != 0)
            {
                return compare;
            }

            compare = StringComparer.Ordinal.Compare(left.Font, right.Font);
            if (compare != 0)
            {
                return compare;
            }

            compare = StringComparer.Ordinal.Compare(left.Artist, right.Artist);
            if (compare != 0)
            {
                return compare;
            }

            // Paths that differ only in case compare equal here. List.Sort is not stable, so such
            // pairs have no fixed order.
            return StringComparer.OrdinalIgnoreCase.Compare(left.RelativePath, right.RelativePath);
        });

        return samples;
    }

    private static void AssignSampleSequences(List<DatabaseSampleRecord> samples)
    {
        string? currentKey = null;
        ushort sequence = 0;
        foreach (DatabaseSampleRecord sample in samples)
        {
            // U+001F keeps the parts apart, so "ab"+"c" and "a"+"bc" give different keys.
            string compoundKey = sample.Character + "\u001F" + sample.Font + "\u001F" + sample.Artist;
            if (!string.Equals(currentKey, compoundKey, StringComparison.Ordinal))
            {
                sequence = 0;
                currentKey = compoundKey;
            }

            sample.SampleSequence = sequence;
            // ushort arithmetic: after 65,535 samples in one group, the sequence wraps back to 0.
            sequence++;
        }
    }

    private static byte[] BuildSampleIdListSection(
        List<DatabaseSampleRecord> samples,
        out Dictionary<string, PostingInfo> charPosting,
        out Dictionary<string, PostingInfo> fontPosting,
        out Dictionary<string, PostingInfo> artistPosting)
    {
        using MemoryStream stream = new MemoryStream();
        using BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);

        // The three groups go into one stream back to back. Font and artist offsets therefore
        // follow the character lists.
        charPosting = WritePostingGroup(writer, samples, item => item.Character);
        fontPosting = WritePostingGroup(writer, samples, item => item.Font);
        artistPosting = WritePostingGroup(writer, samples, item => item.Artist);

        writer.Flush();
        return stream.ToArray();
    }

    private static Dictionary<string, PostingInfo> WritePostingGroup(
        BinaryWriter writer,
        List<DatabaseSampleRecord> samples,
        Func<DatabaseSampleRecord, string> selector)
    {
        // Keys come out in ordinal order. Indexes within each list rise, because samples are
        // visited in order.
        SortedDictionary<string, List<uint>> grouped = new SortedDictionary<string, List<uint>>(StringComparer.Ordinal);
        for (uint sampleIndex = 0; sampleIndex < samples.Count; sampleIndex++)
        {
            string key = selector(samples[(int)sampleIndex]);
            if (!grouped.TryGetValue(key, out List<uint>? list))
            {
                list = new List<uint>();
                grouped[key] = list;
            }

            list.Add(sampleIndex);
        }

        Dictionary<string, PostingInfo> posting = new Dictionary<string, PostingInfo>(grouped.Count, StringComparer.Ordinal);
        foreach ((string key, List<uint> values) in grouped)
        {
            // Offset is relative to the start of the sample id list section, with 4 bytes per
            // index. For characters A, A, B: A is at 0 with count 2, B is at 8 with count 1, and
            // the font lists start at 12.
            long offset = writer.BaseStream.Position;
            foreach (uint sampleIndex in values)
            {
                writer.Write(sampleIndex);
            }

            posting[key] = new PostingInfo(offset, values.Count);
        }

        return posting;
    }

    private static byte[] BuildCharacterTable(
        List<DatabaseSampleRecord> samples,
        StringPoolBuilder stringPool,
        Dictionary<string, PostingInfo> charPosting)
    {
        using MemoryStream stream = new MemoryStream();
        using BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);

        // GroupBy keeps the source order, so each group's samples, and therefore its checksum
        // bytes, follow the sort in LoadSamples.
        var groups = samples
            .GroupBy(item => item.Character, StringComparer.Ordinal)
            .OrderBy(item => item.Key, StringComparer.Ordinal)
            .ToArray();

        // Leading 32-bit entry count. ReadSectionCount reads it back for the header.
        writer.Write(groups.Length);
        foreach (IGrouping<string, DatabaseSampleRecord> group in groups)
        {
            PostingInfo posting = charPosting[group.Key];
            RectangleU16 unionRectangle = RectangleU16.Empty;
            using MemoryStream checksumStream = new MemoryStream();
            using BinaryWriter checksumWriter = new BinaryWriter(checksumStream, Encoding.UTF8, true);

            foreach (DatabaseSampleRecord sample in group)
            {
                unionRectangle = RectangleU16.Union(unionRectangle, sample.BoundingBox);
                AppendChecksum(checksumWriter, sample);
            }

            checksumWriter.Flush();
            // One CRC per character, computed over every sample's checksum material in order.
            // Adding, removing or reordering a sample changes it.
            uint checksumCrc = Crc32.Compute(checksumStream.ToArray());

            writer.Write(stringPool.GetOrAdd(group.Key));
            writer.Write((uint)group.Count());
            writer.Write(posting.Offset);
            writer.Write(checksumCrc);
            writer.Write(unionRectangle.Left);
            writer.Write(unionRectangle.Top);
            writer.Write(unionRectangle.Right);
            writer.Write(unionRectangle.Bottom);
        }

        writer.Flush();
        return stream.ToArray();
    }

    private static void AppendChecksum(BinaryWriter writer, DatabaseSampleRecord sample)
    {
        writer.Write(sample.FontStringId);
        writer.Write(sample.ArtistStringId);
        writer.Write(sample.PixelChecksum);
        writer.Write(sample.ContourChecksum);
        // Written with a length prefix, so adjacent fields cannot run together.
        writer.Write(sample.RelativePath);
    }

    private static byte[] BuildNamePostingTable(
        IEnumerable<string> names,
        StringPoolBuilder stringPool,
        Dictionary<string, PostingInfo> posting)
    {
        using MemoryStream stream = new MemoryStream();
        using BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);

        List<string> allNames = names.ToList();
        writer.Write(allNames.Count);
        foreach (string name in allNames)
        {
            // Every name comes from the same samples as the postings, so the lookup always finds
            // it.
            PostingInfo postingInfo = posting[name];
            writer.Write(stringPool.GetOrAdd(name));
            writer.Write((uint)postingInfo.Count);
            writer.Write(postingInfo.Offset);
        }

        writer.Flush();
        return stream.ToArray();
    }

    private static void PopulateSampleDataLengths(List<DatabaseSampleRecord> samples)
    {
        foreach (DatabaseSampleRecord sample in samples)
        {
            byte[] combined = ReadCombinedSampleData(sample.ShardPath);
            sample.ContourSampleDataLength = SampleBinarySerializer.ExtractContourSampleData(combined).Length;
            sample.BezierSampleDataLength = SampleBinarySerializer.ExtractBezierSampleData(combined).Length;
        }
    }

    private static byte[] BuildSampleIndexSection(List<DatabaseSampleRecord> samples, bool useBezierData)
    {
        using MemoryStream stream = new MemoryStream();
        using BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);

        writer.Write(samples.Count);
        foreach (DatabaseSampleRecord sample in samples)
        {
            writer.Write(sample.CharacterStringId);
            writer.Write(sample.FontStringId);
            writer.Write(sample.ArtistStringId);
            writer.Write(sample.SampleSequence);
            // Width, height and ring count are cut to 16 bits.
            writer.Write((ushort)sample.Width);
            writer.Write((ushort)sample.Height);
            writer.Write(sample.BoundingBox.Left);
            writer.Write(sample.BoundingBox.Top);
            writer.Write(sample.BoundingBox.Right);
            writer.Write(sample.BoundingBox.Bottom);
            writer.Write((ushort)sample.RingCount);
            // Always written as zero, which keeps the record layout fixed.
            writer.Write((ushort)0);
            writer.Write(sample.FileNameStringId);
            writer.Write(sample.RelativePathStringId);
            writer.Write(sample.PixelChecksum);
            writer.Write(sample.ContourChecksum);
            // Offset and length point into this database's own sample data section, counted from
            // its start.
            writer.Write(useBezierData ? sample.BezierSampleDataOffset : sample.ContourSampleDataOffset);
            writer.Write(useBezierData ? sample.BezierSampleDataLength : sample.ContourSampleDataLength);
        }

        writer.Flush();
        return stream.ToArray();
    }

    private static void WriteDatabase(
        string outputPath,
        uint databaseKind,
        byte[] stringPoolSection,
        byte[] characterTableSection,
        byte[] fontTableSection,
        byte[] artistTableSection,
        byte[] sampleIdListSection,
        byte[] sampleIndexSection,
        long totalSampleDataLength,
        List<DatabaseSampleRecord> samples,
        Func<byte[], byte[]> sampleDataSelector)
    {
        string? directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // 8-byte magic, two 2-byte versions, the 4-byte kind, four 4-byte section counts and a
        // 4-byte sample count make 36 bytes. Seven 16-byte offset/length pairs add 112, for 148 in
        // total.
        const int headerSize = 8 + 2 + 2 + 4 + 4 + 4 + 4 + 4 + 4 + 7 * 16;
        ulong offset = headerSize;
        SectionInfo stringPoolInfo = new SectionInfo(offset, (ulong)stringPoolSection.Length);
        offset += (ulong)stringPoolSection.Length;
        SectionInfo characterInfo = new SectionInfo(offset, (ulong)characterTableSection.Length);
        offset += (ulong)characterTableSection.Length;
        SectionInfo fontInfo = new SectionInfo(offset, (ulong)fontTableSection.Length);
        offset += (ulong)fontTableSection.Length;
        SectionInfo artistInfo = new SectionInfo(offset, (ulong)artistTableSection.Length);
        offset += (ulong)artistTableSection.Length;
        SectionInfo sampleListInfo = new SectionInfo(offset, (ulong)sampleIdListSection.Length);
        offset += (ulong)sampleIdListSection.Length;
        SectionInfo sampleIndexInfo = new SectionInfo(offset, (ulong)sampleIndexSection.Length);
        offset += (ulong)sampleIndexSection.Length;
        SectionInfo sampleDataInfo = new SectionInfo(offset, (ulong)totalSampleDataLength);

        // The output is built in a temporary file. A write that throws leaves the existing output
        // untouched and the .tmp file behind.
        string tempPath = outputPath + ".tmp";
        using (FileStream stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
        {
            writer.Write(FormatMagic);
            writer.Write(FormatVersionMajor);
            writer.Write(FormatVersionMinor);
            writer.Write(databaseKind);
            // Relies on each section starting with its 32-bit count.
            writer.Write(ReadSectionCount(stringPoolSection));
            writer.Write(ReadSectionCount(characterTableSection));
            writer.Write(ReadSectionCount(fontTableSection));
            writer.Write(ReadSectionCount(artistTableSection));
            writer.Write((uint)samples.Count);

            WriteSection(writer, stringPoolInfo);
            WriteSection(writer, characterInfo);
            WriteSection(writer, fontInfo);
            WriteSection(writer, artistInfo);
            WriteSection(writer, sampleListInfo);
            WriteSection(writer, sampleIndexInfo);
            WriteSection(writer, sampleDataInfo);

            writer.Write(stringPoolSection);
            writer.Write(characterTableSection);
            writer.Write(fontTableSection);
            writer.Write(artistTableSection);
            writer.Write(sampleIdListSection);
            writer.Write(sampleIndexSection);

            foreach (DatabaseSampleRecord sample in samples)
            {
                byte[] combined = ReadCombinedSampleData(sample.ShardPath);
                byte[] selected = sampleDataSelector(combined);
                // Written without a length prefix, so the data is concatenated exactly as the
                // offsets computed in Build expect.
                writer.Write(selected);
            }

            writer.Flush();
        }

        if (File.Exists(outputPath))
        {
            File.Delete(outputPath);
        }

        File.Move(tempPath, outputPath);
        Console.WriteLine($"最终数据库已生成：{outputPath}");
        Console.WriteLine($"样本数量：{samples.Count}");
        Console.WriteLine($"字符数量：{ReadSectionCount(characterTableSection)}");
        Console.WriteLine($"字体数量：{ReadSectionCount(fontTableSection)}");
        Console.WriteLine($"书法家数量：{ReadSectionCount(artistTableSection)}");
    }

    private static byte[] ReadCombinedSampleData(string shardPath)
    {
        using FileStream stream = new FileStream(shardPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);
        // Steps over the shard header field by field to reach the length-prefixed sample data. The
        // order must match the layout the shards were written with.
        reader.ReadUInt32();
        reader.ReadUInt16();
        ReadSource(reader);
        reader.ReadUInt16();
        reader.ReadUInt16();
        reader.ReadUInt16();
        reader.ReadUInt16();
        reader.ReadUInt16();
        reader.ReadUInt16();
        reader.ReadInt32();
        reader.ReadUInt32();
        reader.ReadUInt32();
        reader.ReadUInt16();
        int dataLength = reader.ReadInt32();
        return reader.ReadBytes(dataLength);
    }

    private static SourceImageInfo ReadSource(BinaryReader reader)
    {
        // Strings are length-prefixed and must be read in this order to stay aligned with the
        // shard layout.
        string fullPath = reader.ReadString();
        string relativePath = reader.ReadString();
        string character = reader.ReadString();
        string font = reader.ReadString();
        string artist = reader.ReadString();
        string fileName = reader.ReadString();
        long fileSize = reader.ReadInt64();
        long lastWriteTimeUtcTicks = reader.ReadInt64();
        return new SourceImageInfo(fullPath, relativePath, character, font, artist, fileName, fileSize, lastWriteTimeUtcTicks);
    }

    private static uint ReadSectionCount(byte[] section)
    {
        // Reads the count that BinaryWriter wrote first, as a 32-bit integer at offset 0.
        return BitConverter.ToUInt32(section, 0);
    }

    private static void WriteSection(BinaryWriter writer, SectionInfo info)
    {
        writer.Write(info.Offset);
        writer.Write(info.Length);
    }

    private const ushort FormatVersionMajor = 1;
    private const ushort FormatVersionMinor = 0;

    /// <summary>
    /// Eight ASCII bytes, written with no length prefix, which the 8 in headerSize accounts for.
    /// </summary>
    private static readonly byte[] FormatMagic = Encoding.ASCII.GetBytes("SFDBV001");
    private readonly ShardStore _shardStore;
}
