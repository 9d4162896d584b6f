/*
 * Interns strings to dense integer ids and serializes them as a blob holding a count, an offset
 * table, then length-prefixed UTF-8 data.
 */
using System.Text;

namespace CalligraphyVectorBuilder;

internal sealed class StringPoolBuilder
{
    /// <summary>
    /// Ids follow first-insertion order from zero, and a repeated value returns its existing id
    /// under ordinal comparison.
    /// </summary>
    public int GetOrAdd(string value)
    {
        if (_stringToId.TryGetValue(value, out int id))
        {
            return id;
        }

        id = _strings.Count;
        _strings.Add(value);
        _stringToId[value] = id;
        return id;
    }

    public byte[] Serialize()
    {
        using MemoryStream stream = new MemoryStream();
        using BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
        writer.Write(_strings.Count);
        long offsetTablePosition = stream.Position;
        for (int index = 0; index < _strings.Count; index++)
        {
            // Placeholder offsets are written first and overwritten once each string's position is
            // known.
            writer.Write(0UL);
        }

        List<ulong> offsets = new List<ulong>(_strings.Count);
        foreach (string value in _strings)
        {
            // Offsets are absolute within the blob: for strings "a" and "bc", data starts at 4 +
            // 2×8 = 20, so their offsets are 20 and 25.
            offsets.Add((ulong)stream.Position);
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        long currentPosition = stream.Position;
        stream.Position = offsetTablePosition;
        foreach (ulong offset in offsets)
        {
            writer.Write(offset);
        }

        stream.Position = currentPosition;
        writer.Flush();
        return stream.ToArray();
    }

    private readonly Dictionary<string, int> _stringToId = new Dictionary<string, int>(StringComparer.Ordinal);
    private readonly List<string> _strings = new List<string>();
}
