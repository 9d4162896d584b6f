/*
 * Converts Chinese text to Simplified characters through the Windows locale-mapping function in
 * kernel32. Empty input, or any failed call, returns the input unchanged, so callers always get a
 * usable string.
 */
using System.Runtime.InteropServices;

namespace CalligraphyVectorBuilder;

internal static class ChineseTextConverter
{
    private const uint LcmapSimplifiedChinese = 0x02000000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int LCMapStringEx(
        string lpLocaleName,
        uint dwMapFlags,
        string lpSrcStr,
        int cchSrc,
        [Out] char[]? lpDestStr,
        int cchDest,
        nint lpVersionInformation,
        nint lpReserved,
        nint sortHandle);

    public static string ToSimplified(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // This first call passes no buffer and a size of 0, so the function returns the required
        // output length instead of writing anything.
        var length = LCMapStringEx("zh-CN", LcmapSimplifiedChinese, text, text.Length, null, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (length <= 0)
        {
            return text;
        }

        var destination = new char[length];
        var result = LCMapStringEx("zh-CN", LcmapSimplifiedChinese, text, text.Length, destination, destination.Length, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        // The result is the number of characters written and is used to cut the buffer; a result
        // of 0 means failure and falls back to the original text.
        return result > 0 ? new string(destination, 0, result) : text;
    }
}
