using System.Text.RegularExpressions;

namespace Misarex.Pc.Core;

/// <summary>
/// 정리 — 잔액 금액은 "잔액 [생략]", 하이픈으로 이어진 번호와 7자리 이상 숫자(뒤에 "원"이 붙지 않은 것)는 "[번호]"로 가린다.
/// 제목 200자·본문 1000자로 자른다.
/// </summary>
public static class Sanitizer
{
    private const string Ws = @"[\t\n\u000B\f\r \u00A0\u1680\u2000-\u200A\u2028\u2029\u202F\u205F\u3000\uFEFF]";

    private const string BalanceTo = "잔액 [생략]";
    private const string NumberTo = "[번호]";
    public const int TitleMax = 200;
    public const int TextMax = 1000;

    /// <summary>
    /// Runs first so balance digits never reach the number masks. For example, "잔액: 1,234,000원"
    /// becomes "잔액 [생략]".
    /// </summary>
    private static readonly Regex Balance = new("잔액" + Ws + "*[:：]?" + Ws + @"*[-+]?[0-9][0-9,]*" + Ws + @"*원?", RegexOptions.Compiled);
    /// <summary>
    /// Allows * so a partly masked number like "110-***-123456" becomes one [번호].
    /// </summary>
    private static readonly Regex Dashed = new(@"[0-9*]{2,}(?:-[0-9*]+)+", RegexOptions.Compiled);
    /// <summary>
    /// A following 원 (spaces allowed) keeps a run as an amount: "1234567원" stays, "12345678"
    /// becomes [번호]. Comma-grouped numbers never match.
    /// </summary>
    private static readonly Regex LongNumber = new(@"(?<![0-9,])[0-9]{7,}(?!(" + Ws + @"*원)|[0-9,])", RegexOptions.Compiled);

    public static string Clean(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var cleaned = Balance.Replace(s, _ => BalanceTo);
        cleaned = Dashed.Replace(cleaned, _ => NumberTo);
        cleaned = LongNumber.Replace(cleaned, _ => NumberTo);
        return cleaned;
    }

    public static string Title(string? s) => Cut(Clean(s), TitleMax);
    public static string Text(string? s) => Cut(Clean(s), TextMax);

    /// <summary>UTF-16 길이로 자르고, 끝에 남은 서로게이트 쌍의 앞 반쪽은 버린다.</summary>
    public static string Cut(string s, int max)
    {
        if (s is null) return "";
        if (s.Length <= max) return s;
        var t = s[..max];
        // Dropping the lone high surrogate can leave the result at max-1 characters.
        if (t.Length > 0 && char.IsHighSurrogate(t[^1])) t = t[..^1];
        return t;
    }
}
