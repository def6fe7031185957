using System.Text.RegularExpressions;

namespace Misarex.Pc.Core;

/// <summary>알림 본문 줄 합치기와 금액·은행 표식.</summary>
public static class NotiText
{
    /// <summary>줄을 합친다 — 이미 있는 줄에 들어 있는 줄은 빼고, 기존 줄을 품은 줄은 그 자리를 대신한다.</summary>
    public static string Join(IEnumerable<string>? parts)
    {
        var lines = new List<string>();
        if (parts is null) return "";
        foreach (var raw in parts)
        {
            var part = raw?.Trim() ?? "";
            if (part.Length == 0) continue;
            if (lines.Exists(l => l.Contains(part))) continue;
            var at = -1;
            for (var i = lines.Count - 1; i >= 0; i--)
                if (part.Contains(lines[i])) { lines.RemoveAt(i); at = i; }
            if (at >= 0) lines.Insert(at, part); else lines.Add(part);
        }
        return string.Join("\n", lines);
    }

    /// <summary>숫자와 원 기호가 함께 있어야 금액으로 본다.</summary>
    public static bool HasMoneyHint(string? title, string? text)
    {
        // A null title or text concatenates as empty.
        var all = title + "\n" + text;
        // Accepts the Hangul 원 and both the halfwidth and fullwidth won signs.
        return HasDigit(all) && (all.Contains('원') || all.Contains('₩') || all.Contains('￦'));
    }

    public static bool HasDigit(string? s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (var c in s)
            if (c is >= '0' and <= '9') return true;
        return false;
    }

    public static bool LooksLikeBank(string? name) => BankWords.IsMatch(name ?? "");

    /// <summary>
    /// Case-insensitive substring match, so any name containing one of these words counts.
    /// </summary>
    private static readonly Regex BankWords = new("은행|뱅크|뱅킹|bank|토스|toss|금고|신협|우체국|농협|수협|저축|원큐|씨티|citi|페이|pay",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
