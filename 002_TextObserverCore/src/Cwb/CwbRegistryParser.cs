using System.Buffers.Binary;
using d;

namespace TextObserver.Core.Cwb;

internal static class CwbRegistryParser
{
    // Values are stored as big-endian int32.
    public static int ReadBigEndianInt32(ReadOnlySpan<byte> bytes)
    {
        return BinaryPrimitives.ReadInt32BigEndian(bytes);
    }

    public static int[] ReadInt32File(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // A length that is not a multiple of 4 means a truncated or foreign file, so it is
        // rejected before any value is read.
        if (bytes.Length % 4 != 0)
        {
            throw new InvalidOperationException(jw.eux() + path + jw.euy());
        }

        var count = bytes.Length / 4;
        var values = new int[count];
        for (var i = 0; i < count; i++)
        {
            values[i] = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(i * 4, 4));
        }

        return values;
    }

    /// <summary>
    /// Lazily yields one (row, type) pair per 8 bytes; the file is read in full when enumeration
    /// begins, not when the method is called.
    /// </summary>
    public static IEnumerable<(int Row, int Type)> ReadAvxMappings(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Each mapping takes 8 bytes, so any remainder means a partial pair.
        if (bytes.Length % 8 != 0)
        {
            throw new InvalidOperationException(jw.flr() + path + jw.euy());
        }

        // Mappings are stored as adjacent big-endian int32 values: row, type, ...
        for (var offset = 0; offset < bytes.Length; offset += 8)
        {
            var row = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(offset, 4));
            var type = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(offset + 4, 4));
            yield return (row, type);
        }
    }

    /// <summary>
    /// Materialises the ranges so callers can index and count them; an empty file gives an empty
    /// list.
    /// </summary>
    public static List<(int Start, int End)> ReadRegions(string path)
    {
        var values = new List<(int Start, int End)>();
        foreach (var (start, end) in ReadAvxMappings(path))
        {
            values.Add((start, end));
        }

        return values;
    }
}
