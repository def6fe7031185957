using System.Security.Cryptography;

namespace Misarex.Pc.Core;

/// <summary>서버로 보낼 쪽지 하나.</summary>
public sealed class NotifyItem
{
    public string Id { get; set; } = "";
    public string Pkg { get; set; } = "";
    public string App { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public long PostedAt { get; set; }
}

public enum Decision
{
    Skip,
    Enqueue,
}

/// <summary>판정에 필요한 상태와 중복 기억.</summary>
public interface IProcessorContext
{
    bool Consented { get; }
    bool Paired { get; }
    IReadOnlySet<string> SelectedPackages { get; }
    long NowMs { get; }
    /// <summary>
    /// Evaluate skips a notice as a duplicate whenever this returns false.
    /// </summary>
    bool FirstTime(string key, long ttlMs);
}

/// <summary>거르기·만들기의 결정 — 로그가 왜 그렇게 됐는지 다시 말할 수 있게 이유까지 붙는다.</summary>
public sealed class EvalResult
{
    public Decision Decision { get; set; }
    public string Reason { get; set; } = "";
    public NotifyItem? Item { get; set; }
    public string AppName { get; set; } = "";
    public string Pkg { get; set; } = "";
}

/// <summary>
/// 알림을 쪽지로 만들지·아닐지와 그 이유만 정한다.
/// </summary>
public static class Processor
{
    /// <summary>같은 앱·같은 본문이 다시 오면 건너뛰는 시간 — 10분.</summary>
    public const long SameTextMs = 600_000L;

    /// <summary>알림 키 중복 판정 시간 — 60분.</summary>
    public const long KeyTtlMs = 60 * 60_000L;

    /// <summary>
    /// 순서: 동의·페어링 → 앱 선택 → 알림 키 중복 → 빈 본문 → 본문·앱 중복(10분) → 금액 표식.
    /// </summary>
    public static EvalResult Evaluate(PhoneNotice n, IProcessorContext ctx)
    {
        // Checked first, so nothing enters the duplicate memory while not ready.
        if (!ctx.Consented || !ctx.Paired)
            return new EvalResult { Decision = Decision.Skip, Reason = "not_ready" };

        var appName = (n.AppName ?? "").Trim();
        var pkg = PhoneApps.PkgFor(appName);

        // Selection compares the derived package, so an unknown app must be selected by its
        // phonelink hash package.
        if (!ctx.SelectedPackages.Contains(pkg))
            return new EvalResult { Decision = Decision.Skip, Reason = "not_selected", AppName = appName, Pkg = pkg };

        // The key is used up before the empty and money checks. A repeat of a skipped notice with
        // the same key is therefore also skipped for an hour.
        if (!ctx.FirstTime("k|" + n.Key, KeyTtlMs))
            return new EvalResult { Decision = Decision.Skip, Reason = "duplicate", AppName = appName, Pkg = pkg };

        // The money hint is checked on this raw joined text and the raw title, because cleaning
        // can remove digits such as a balance.
        var text = NotiText.Join(n.Parts);
        var title = Sanitizer.Title(n.Title);
        var body = Sanitizer.Text(text);
        if (title.Length == 0 && body.Length == 0)
            return new EvalResult { Decision = Decision.Skip, Reason = "empty", AppName = appName, Pkg = pkg };

        // The "k|" and "t|" prefixes keep both kinds of key apart in one memory. This key uses
        // cleaned text, so notices that differ only in a masked balance or number count as the
        // same for 10 minutes.
        if (!ctx.FirstTime("t|" + pkg + "|" + title + "\n" + body, SameTextMs))
            return new EvalResult { Decision = Decision.Skip, Reason = "duplicate", AppName = appName, Pkg = pkg };

        // 금액 표식 — 숫자와 원 기호가 없으면 보내지 않는다.
        if (!NotiText.HasMoneyHint(n.Title, text))
            return new EvalResult { Decision = Decision.Skip, Reason = "no_money", AppName = appName, Pkg = pkg };

        var item = new NotifyItem
        {
            Id = NewNoticeId(), Pkg = pkg, App = appName, Title = title, Text = body,
            PostedAt = n.PostedAtMs > 0 ? n.PostedAtMs : ctx.NowMs,
        };
        return new EvalResult { Decision = Decision.Enqueue, Item = item, AppName = appName, Pkg = pkg };
    }

    /// <summary>쪽지 id — 무작위 16바이트.</summary>
    public static string NewNoticeId()
    {
        var b = RandomNumberGenerator.GetBytes(16);
        // Gives "pc-" followed by 32 lowercase hex characters.
        return "pc-" + Convert.ToHexString(b).ToLowerInvariant();
    }
}
