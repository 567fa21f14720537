/*
 * Natural string ordering. Runs of digits compare by numeric value, other ASCII characters compare
 * case-insensitively by code point, and any ASCII character sorts before a non-ASCII one. Two
 * non-ASCII characters compare by their pinyin from TinyPinyin. CompareStrings handles nulls and
 * direction, CompareStringsInternal walks both strings in step, and CreateComparer and SortStrings
 * wrap it for LINQ ordering.
 */
using System.Text.RegularExpressions;

namespace CloudDriveModern.Services;

/// <summary>
/// 字符比较服务，实现数字、英文、汉字的自然排序
/// 排序规则：数字 < 英文 < 汉字
/// </summary>
public class StringComparisonService
{
    private static readonly Regex NumberRegex = new Regex(@"\d+", RegexOptions.Compiled);
    
    /// <summary>
    /// 比较两个字符串，按照 数字 < 英文 < 汉字 的规则排序
    /// </summary>
    /// <param name="x">第一个字符串</param>
    /// <param name="y">第二个字符串</param>
    /// <param name="ascending">是否升序</param>
    /// <returns>比较结果</returns>
    public int CompareStrings(string? x, string? y, bool ascending = true)
    {
        if (x == null && y == null) return 0;
        // Ascending order puts null first. Descending order flips every result, the null cases
        // included.
        if (x == null) return ascending ? -1 : 1;
        if (y == null) return ascending ? 1 : -1;
        
        var result = CompareStringsInternal(x, y);
        return ascending ? result : -result;
    }
    
    /// <summary>
    /// 内部比较逻辑
    /// </summary>
    private int CompareStringsInternal(string x, string y)
    {
        var xLen = x.Length;
        var yLen = y.Length;
        var xIndex = 0;
        var yIndex = 0;
        
        // When the walk ties, the loop ends as soon as either string runs out, and the whole
        // original lengths decide. For example, "a01" sorts after "a1" (3 > 2) although their
        // numbers are equal.
        while (xIndex < xLen && yIndex < yLen)
        {
            var xChar = x[xIndex];
            var yChar = y[yIndex];
            
            // 检查是否都是数字
            var xIsDigit = char.IsDigit(xChar);
            var yIsDigit = char.IsDigit(yChar);
            
            // Each digit run is consumed whole from both strings, so "file2" sorts before "file10"
            // (2 < 10). The two indexes drift apart when the runs differ in length.
            if (xIsDigit && yIsDigit)
            {
                // 提取完整的数字
                var xNum = ExtractNumber(x, ref xIndex);
                var yNum = ExtractNumber(y, ref yIndex);
                
                var numCompare = CompareNumbers(xNum, yNum);
                if (numCompare != 0) return numCompare;
            }
            else
            {
                // 检查是否都是英文字母
                var xIsLetter = xChar < 128; // ASCII 字符
                var yIsLetter = yChar < 128;
                
                if (xIsLetter && yIsLetter)
                {
                    // ToUpperInvariant makes 'a' and 'A' equal at this step, so only a different
                    // letter ends the comparison.
                    var letterCompare = char.ToUpperInvariant(xChar).CompareTo(char.ToUpperInvariant(yChar));
                    if (letterCompare != 0) return letterCompare;
                }
                else
                {
                    // 处理不同字符类型的排序
                    // 数字 < 英文 < 汉字
                    
                    if (xIsLetter && !yIsLetter)
                    {
                        // x 是英文，y 是汉字 -> 英文排前面
                        return -1;
                    }
                    else if (!xIsLetter && yIsLetter)
                    {
                        // x 是汉字，y 是英文 -> 英文排前面
                        return 1;
                    }
                    else
                    {
                        // 两个都是汉字，可以按照拼音首字母排序
                        var xPinyin = TinyPinyin.PinyinHelper.GetPinyin(xChar.ToString(), " ");
                        var yPinyin = TinyPinyin.PinyinHelper.GetPinyin(yChar.ToString(), " ");
                        var pinyinCompare = string.Compare(xPinyin, yPinyin, StringComparison.OrdinalIgnoreCase);
                        if (pinyinCompare != 0) return pinyinCompare;
                    }
                }
                
                xIndex++;
                yIndex++;
            }
        }
        
        // 如果一个字符串短，那么它排在前面
        return xLen.CompareTo(yLen);
    }
    
    /// <summary>
    /// 从字符串中提取数字
    /// </summary>
    private string ExtractNumber(string input, ref int index)
    {
        // This is only called with index on a digit, so the match starts there and index moves
        // past the whole run.
        var match = NumberRegex.Match(input, index);
        if (match.Success)
        {
            index = match.Index + match.Length;
            return match.Value;
        }
        return string.Empty;
    }
    
    /// <summary>
    /// 比较数字
    /// </summary>
    private int CompareNumbers(string numX, string numY)
    {
        // Runs that fit in int compare numerically. Longer runs, such as "12345678901" against
        // "9999999999", drop leading zeros and compare by length (11 > 10), then ordinally when
        // the lengths are equal.
        if (int.TryParse(numX, out var x) && int.TryParse(numY, out var y))
        {
            return x.CompareTo(y);
        }
        var trimmedX = numX.TrimStart('0');
        var trimmedY = numY.TrimStart('0');
        if (trimmedX.Length != trimmedY.Length)
        {
            return trimmedX.Length.CompareTo(trimmedY.Length);
        }
        return string.Compare(trimmedX, trimmedY, StringComparison.Ordinal);
    }
    
    /// <summary>
    /// 创建自定义的字符串比较器
    /// </summary>
    public IComparer<string> CreateComparer(bool ascending = true)
    {
        return new NaturalStringComparer(this, ascending);
    }
    
    /// <summary>
    /// 对字符串列表进行排序
    /// </summary>
    public List<string> SortStrings(IEnumerable<string> items, bool ascending = true)
    {
        if (ascending)
        {
            return items.OrderBy(x => x, CreateComparer(ascending)).ToList();
        }
        else
        {
            // Descending order uses OrderByDescending over an ascending comparer rather than a
            // flipped comparer.
            return items.OrderByDescending(x => x, CreateComparer(true)).ToList();
        }
    }
    
    /// <summary>
    /// 自定义字符串比较器
    /// </summary>
    private class NaturalStringComparer : IComparer<string>
    {
        private readonly StringComparisonService _service;
        private readonly bool _ascending;
        
        public NaturalStringComparer(StringComparisonService service, bool ascending)
        {
            _service = service;
            _ascending = ascending;
        }
        
        public int Compare(string? x, string? y)
        {
            // Nulls become empty strings, so the null branch of CompareStrings is never reached
            // through this comparer. Empty strings still sort first when ascending.
            return _service.CompareStrings(x ?? string.Empty, y ?? string.Empty, _ascending);
        }
    }
}
