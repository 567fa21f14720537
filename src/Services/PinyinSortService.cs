/*
 * Orders names for sorting by splitting each one into runs of digits and non-digits. Digit runs
 * rank before mostly-English runs, which rank before mostly-Chinese runs, and runs of the same
 * rank are compared by numeric value or by case-insensitive text. Chinese runs are compared
 * through their TinyPinyin spelling, so they order by pronunciation rather than by code point.
 * PinyinComparer wraps CompareNames as an IComparer<string>, adding null handling and passing the
 * sort direction through.
 */
using TinyPinyin;

namespace CloudDriveModern.Services;

/// <summary>
/// 使用TinyPinyin库的中文拼音排序服务
/// </summary>
public class PinyinSortService
{
    /// <summary>
    /// 将字符串转换为拼音进行排序，同时保持非中文字符
    /// </summary>
    /// <param name="text">输入文本</param>
    /// <returns>用于排序的拼音字符串</returns>
    public string ConvertToPinyin(string text)
    {
        // Null or empty input comes back unchanged. The empty separator joins the syllables with
        // no spaces between them.
        if (string.IsNullOrEmpty(text))
            return text;

        return PinyinHelper.GetPinyin(text, "");
    }

    /// <summary>
    /// 比较两个字符串，使用拼音排序进行中文字符比较
    /// 自然排序：数字 > 英文 > 中文
    /// </summary>
    /// <param name="name1">第一个字符串</param>
    /// <param name="name2">第二个字符串</param>
    /// <param name="ascending">是否升序排序</param>
    /// <returns>如果name1应该在name2之前则返回负数，如果相等则返回0，如果name1应该在name2之后则返回正数</returns>
    public int CompareNames(string name1, string name2, bool ascending = true)
    {
        // Descending order is the exact negation of the ascending result.
        var result = CompareWithNaturalSort(name1, name2);
        return ascending ? result : -result;
    }

    /// <summary>
    /// 使用自然排序比较两个字符串：数字 > 英文 > 中文，同类型字符使用自然排序
    /// </summary>
    private int CompareWithNaturalSort(string name1, string name2)
    {
        // Null and empty names count as equal to each other and sort before any non-empty name.
        if (string.IsNullOrEmpty(name1) && string.IsNullOrEmpty(name2))
            return 0;
        if (string.IsNullOrEmpty(name1))
            return -1;
        if (string.IsNullOrEmpty(name2))
            return 1;

        // 将字符串分割为段，每段都具有自然字符串类型和优先级
        var parts1 = SplitIntoNaturalParts(name1);
        var parts2 = SplitIntoNaturalParts(name2);

        // 一次比较一段
        var maxParts = Math.Min(parts1.Count, parts2.Count);
        // For "file10" against "file2", the runs "file" and "file" match, then 10 and 2 compare
        // numerically, so "file2" sorts first.
        for (int i = 0; i < maxParts; i++)
        {
            var part1 = parts1[i];
            var part2 = parts2[i];

            // 如果两部分都是数字，进行自然数字比较
            if (IsNumeric(part1.Text) && IsNumeric(part2.Text))
            {
                // "007" and "7" parse to the same value, so the loop moves on and leading zeros do
                // not affect the order.
                if (long.TryParse(part1.Text, out var num1) && long.TryParse(part2.Text, out var num2))
                {
                    var numComparison = num1.CompareTo(num2);
                    if (numComparison != 0)
                        return numComparison;
                }
                continue;
            }

            // 如果它们有不同的优先级（数字 vs 英文 vs 中文），按优先级排序
            if (part1.Priority != part2.Priority)
                return part1.Priority.CompareTo(part2.Priority);

            // 同一优先级 - 使用适当的字符串比较
            var comparison = string.Compare(part1.SortKey, part2.SortKey, StringComparison.OrdinalIgnoreCase);
            if (comparison != 0)
                return comparison;
        }

        // 所有可比较部分都相同 - 检查是否一个是另一个的前缀
        return parts1.Count.CompareTo(parts2.Count);
    }

    /// <summary>
    /// 将字符串分割为用于排序比较的自然部分
    /// </summary>
    private List<SortPart> SplitIntoNaturalParts(string text)
    {
        var parts = new List<SortPart>();
        // The two alternatives together match every character, so the runs cover the whole string
        // and alternate between digit and non-digit.
        var regex = new System.Text.RegularExpressions.Regex(@"(\d+|\D+)");
        var matches = regex.Matches(text);

        foreach (System.Text.RegularExpressions.Match match in matches)
        {
            var part = match.Value;

            // A digit run too long for a long fails this check and goes to the text branch, where
            // it gets priority 1 because it has no letters.
            if (IsNumeric(part))
            {
                // 数字应该首先出现（优先级0），使用数值排序
                parts.Add(new SortPart
                {
                    Text = part,
                    SortKey = part, // 数字的原始字符串用于数值比较
                    Priority = 0 // 数字优先级最高
                });
            }
            else
            {
                // 为字母部分确定优先级
                var priority = GetTextPriority(part);
                
                // 将中文字符转换为拼音进行排序
                var sortKey = priority == 1 ? part : ConvertToPinyin(part);
                
                // Only runs ranked Chinese are converted to pinyin; runs ranked English keep their
                // text as the key.
                parts.Add(new SortPart
                {
                    Text = part,
                    SortKey = sortKey,
                    Priority = priority // 英文 = 1, 中文 = 2
                });
            }
        }

        return parts;
    }

    /// <summary>
    /// 获取文本的主要优先级（主要是英文还是主要是中文）
    /// </summary>
    private int GetTextPriority(string text)
    {
        // Counts ASCII letters and CJK Unified Ideographs. "ab中" has 2 letters against 1 ideograph
        // and gets 1, "中文a" gets 2, and "-_" has neither and gets 1.
        var englishChars = text.Count(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'));
        var chineseChars = text.Count(c => c >= 0x4e00 && c <= 0x9fff);
        
        // 如果主要是英文字符，则具有英文优先级 (1)
        if (englishChars > chineseChars)
            return 1;
        
        // 如果主要是中文字符，则具有中文优先级 (2)
        if (chineseChars > 0)
            return 2;
        
        // 默认为英文优先级（符号和其他字符）
        return 1;
    }

    /// <summary>
    /// 检查字符串是否为数字
    /// </summary>
    private bool IsNumeric(string text)
    {
        // Parts are either all digits or contain no digits, so this succeeds only for digit runs
        // that fit in a long.
        return long.TryParse(text, out _);
    }

    /// <summary>
    /// 表示用于排序的字符串的段
    /// </summary>
    private class SortPart
    {
        public string Text { get; set; } = "";
        /// <summary>
        /// Text compared case-insensitively within the same priority: the run itself, or its pinyin
        /// for Chinese runs.
        /// </summary>
        public string SortKey { get; set; } = "";
        public int Priority { get; set; } // 0 = 数字, 1 = 英文, 2 = 中文
    }
}

/// <summary>
/// 用于中文名称的自定义字符串比较器
/// </summary>
public class PinyinComparer : IComparer<string>
{
    private readonly PinyinSortService _pinyinService;
    /// <summary>
    /// Passed on to CompareNames, and also used to decide where null entries go.
    /// </summary>
    private readonly bool _ascending;

    public PinyinComparer(PinyinSortService pinyinService, bool ascending = true)
    {
        _pinyinService = pinyinService;
        _ascending = ascending;
    }

    /// <summary>
    /// Nulls sort first when ascending and last when descending; non-null pairs get the direction
    /// from CompareNames.
    /// </summary>
    public int Compare(string? x, string? y)
    {
        if (x == null && y == null) return 0;
        if (x == null) return _ascending ? -1 : 1;
        if (y == null) return _ascending ? 1 : -1;

        return _pinyinService.CompareNames(x, y, _ascending);
    }
}
