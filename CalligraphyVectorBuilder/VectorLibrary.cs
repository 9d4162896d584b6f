/*
 * Keeps a whole glyph library in memory and answers lookups by character, built either from a .bin
 * read by LibraryBinReader or from a raw sample blob. The constructor groups the samples by
 * character and builds the sorted, distinct artist list once. ReadBezierRings finds a sample's
 * bytes at the section offset plus the sample offset, checks the bounds and the magic value, skips
 * a fixed header, and lets SampleBinarySerializer read the rings.
 */
using System.Buffers.Binary;
using System.IO;

namespace CalligraphyVectorBuilder;

/// <summary>本地矢量字库。
/// <para>整份读入 Calligraphy.Vector 导出的 .bin（经 <see cref="LibraryBinReader.Read"/>），按「字+字体」查样本，
/// 并把贝兹库中的样本（PBZ1）解码为贝兹环。</para></summary>
internal sealed class VectorLibrary : IGlyphLibrary
{
    /// <summary>
    /// Compared with the first four bytes of a sample, read little-endian.
    /// </summary>
    private const uint BezierOnlySampleMagic = 0x315A4250; // "PBZ1"

    // 样本数据所在的字节块与数据段起点；样本的 DataOffset 相对于该起点。
    private readonly byte[] _data;
    /// <summary>
    /// Zero for a library built by CreateFromRawSamples, where the offsets already count from the
    /// start of the blob.
    /// </summary>
    private readonly long _sampleDataOffset;
    private readonly IReadOnlyList<LibrarySample> _samples;
    /// <summary>
    /// Ordinal keys make lookups exact, and each list keeps the input order of the samples.
    /// </summary>
    private readonly Dictionary<string, List<LibrarySample>> _byCharacter = new(StringComparer.Ordinal);

    private VectorLibrary(byte[] data, long sampleDataOffset, IReadOnlyList<LibrarySample> samples)
    {
        _data = data;
        _sampleDataOffset = sampleDataOffset;
        _samples = samples;
        foreach (LibrarySample sample in samples)
        {
            if (!_byCharacter.TryGetValue(sample.Character, out List<LibrarySample>? list))
            {
                list = [];
                _byCharacter[sample.Character] = list;
            }

            list.Add(sample);
        }

        // The artists are sorted by ordinal comparison, not by a culture-aware order.
        Artists = samples
            .Select(sample => sample.Artist)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(artist => artist, StringComparer.Ordinal)
            .ToList();
    }

    public IReadOnlyList<string> Artists { get; }

    public int SampleCount => _samples.Count;

    /// <summary>读取库文件；样本编号取其在样本索引中的序号。</summary>
    public static VectorLibrary Load(string path)
    {
        LibraryBinContent content = LibraryBinReader.Read(path);
        var samples = new List<LibrarySample>(content.Samples.Count);
        // Each sample's id is its index i, so ids run from 0 to Count - 1 in index order.
        for (int i = 0; i < content.Samples.Count; i++)
        {
            RawLibrarySample raw = content.Samples[i];
            samples.Add(new LibrarySample(i, raw.Character, raw.Font, raw.Artist, raw.Sequence,
                raw.Width, raw.Height, raw.DataOffset, raw.DataLength));
        }

        return new VectorLibrary(content.Data, content.SampleDataSectionOffset, samples);
    }

    /// <summary>把一整块样本数据（远程库给出的 blob）包成库；样本的 DataOffset 相对于块首。</summary>
    public static VectorLibrary CreateFromRawSamples(byte[] data, IReadOnlyList<LibrarySample> samples)
    {
        return new VectorLibrary(data, 0, samples);
    }

    /// <summary>按字精确匹配；字体为空时匹配全部字体。</summary>
    public IReadOnlyList<LibrarySample> Query(string character, string font)
    {
        // A null or empty character, like an unknown one, returns an empty list instead of
        // throwing.
        if (string.IsNullOrEmpty(character) || !_byCharacter.TryGetValue(character, out List<LibrarySample>? list))
        {
            return [];
        }

        if (string.IsNullOrEmpty(font))
        {
            // Without a font filter the stored list itself is returned; with one, a new filtered
            // list is built on each call.
            return list;
        }

        return list.Where(sample => string.Equals(sample.Font, font, StringComparison.Ordinal)).ToList();
    }

    /// <summary>解码贝兹样本（PBZ1）：逐环读出锚点，再由锚点重建控制点。不是贝兹样本时抛出 <see cref="InvalidOperationException"/>。</summary>
    public List<BezierRing> ReadBezierRings(LibrarySample sample)
    {
        // The absolute start is the section offset plus the sample offset; a section at 1024 and a
        // sample offset of 200 start at 1224.
        long start = _sampleDataOffset + sample.DataOffset;
        // The sample must hold at least the 4 magic bytes and must lie entirely inside the data
        // array.
        if (start < 0 || sample.DataLength < 4 || start + sample.DataLength > _data.Length)
        {
            throw new InvalidOperationException($"样本数据越界：{sample.Character}/{sample.Font}/{sample.Artist}");
        }

        if (BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan((int)start, 4)) != BezierOnlySampleMagic)
        {
            throw new InvalidOperationException($"当前样本不包含贝兹控制点数据：{sample.Character}/{sample.Font}/{sample.Artist}");
        }

        // The stream is limited to this sample's length, so reading past the end throws
        // EndOfStreamException instead of reading into the next sample.
        using var stream = new MemoryStream(_data, (int)start, sample.DataLength, writable: false);
        using var reader = new BinaryReader(stream);
        try
        {
            // 魔数、宽高、外框四边与黑像素数之后是贝兹环数。
            reader.ReadUInt32();
            reader.ReadUInt16();
            reader.ReadUInt16();
            reader.ReadUInt16();
            reader.ReadUInt16();
            reader.ReadUInt16();
            reader.ReadUInt16();
            reader.ReadUInt32();
            // The reads above skip 4 + 6×2 + 4 = 20 bytes, so the ring count begins at byte 20 of
            // the sample.
            return SampleBinarySerializer.ReadBezierRings(reader);
        }
        catch (EndOfStreamException)
        {
            // A truncated sample raises the same exception type as the bounds and magic checks.
            throw new InvalidOperationException($"贝兹样本数据不完整：{sample.Character}/{sample.Font}/{sample.Artist}");
        }
    }
}
