/*
 * Normalizes artist names: a trimmed name found in the correction table is replaced by its fixed
 * spelling, a trimmed name found in the anonymous set becomes the single AnonymousName value, and
 * anything else passes through unchanged.
 */
namespace CalligraphyVectorBuilder;

internal static class ArtistNameMapper
{
    public static string Map(string artist)
    {
        // Null, empty and whitespace-only input is returned as is, so null stays null.
        if (string.IsNullOrWhiteSpace(artist))
        {
            return artist;
        }

        // Trimming only affects the lookups; a name that matches nothing is returned untrimmed.
        string normalized = artist.Trim();
        // Corrections are checked first, so a name present in both collections gets its corrected
        // form.
        if (CorrectedNames.TryGetValue(normalized, out string? corrected))
        {
            return corrected;
        }

        if (AnonymousNames.Contains(normalized))
        {
            return AnonymousName;
        }

        return artist;
    }

    /// <summary>
    /// Both collections use ordinal comparison, so only exact character-for-character matches
    /// count.
    /// </summary>
    private static readonly HashSet<string> AnonymousNames = new HashSet<string>(StringComparer.Ordinal)
    {
        "x",
        "功",
        "只游",
        "可无",
        "弗密",
        "单当",
        "汇编",
        "汇辑",
        "汇辨",
        "辨体",
        "护草体",
        "据草体",
        "掳草体"
    };

    /// <summary>
    /// Several misspellings may map to the same corrected name.
    /// </summary>
    private static readonly Dictionary<string, string> CorrectedNames = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "五涣之", "王涣之" },
        { "吴大澄", "吴大澂" },
        { "卞壼", "卞壸" },
        { "禇遂良", "褚遂良" },
        { "米无章", "米芾" },
        { "赵孟俯", "赵孟頫" },
        { "李鲜", "李鱓" },
        { "李鳝", "李鱓" },
        { "杨维祯", "杨维桢" },
        { "王个移", "王个簃" },
        { "吴通徵", "吴通微" },
        { "王僧虞", "王僧虔" },
        { "汤贻芬", "汤贻汾" },
        { "张裕剑", "张裕钊" },
        { "翁同和", "翁同龢" },
        { "杨文聪", "杨文骢" },
        { "音绍京", "钟绍京" },
        { "锺绍京", "钟绍京" },
        { "锺繇", "钟繇" },
        { "钱玷", "钱坫" },
        { "陈与羲", "陈与义" },
        { "陈兴义", "陈与义" },
        { "殷今名", "殷令名" },
        { "顾赓芸", "李赓芸" },
        { "翟中溶", "瞿中溶" },
        { "吴锡鳞", "吴锡麒" },
        { "王巖叟", "王岩叟" },
        { "王榖祥", "王穀祥" },
        { "黄葆钺", "黄葆戉" },
        { "许三庚", "徐三庚" },
        { "董大年", "童大年" },
        { "董其是", "董其昌" },
        { "董浩", "董诰" },
        { "陈暘", "陈旸" },
        { "庾元亮", "庾亮" },
        { "隆阐禅师卑", "隆阐禅师碑" },
        { "草字弃", "草字汇" },
        { "郑传密", "邓传密" },
        { "据孙过庭", "孙过庭" },
        { "掳王羲之", "王羲之" },
        { "据私圣武天皇", "圣武天皇" }
    };

    private const string AnonymousName = "佚名";
}
