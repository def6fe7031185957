/*
 * Holds the whole app state and its list entries, saved as one indented JSON document. FromJson
 * turns blank or unreadable JSON into a default state rather than failing. QueueAdd, LogAdd and
 * NoteApp each append first and then trim through Keep.Recent. Keep.Recent filters by age, then
 * keeps only the last items by list position, so order is preserved and the newest appended item
 * survives a count trim. Keep.RetryDelayMs gives a doubling delay with an upper limit.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Misarex.Pc.Core;

/// <summary>전송 대기열 한 줄.</summary>
public sealed class QueueEntry
{
    public string Id { get; set; } = "";
    public string Pkg { get; set; } = "";
    public string App { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public long PostedAt { get; set; }
    public long QueuedAt { get; set; }
    public int Tries { get; set; }
}

/// <summary>쪽지 로그 한 줄 — 어떤 결과였고 왜 그랬는지.</summary>
public sealed class LogEntry
{
    public long At { get; set; }
    public string App { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string Result { get; set; } = "";
    public long Amount { get; set; } = -1;     // -1 = 금액 없음
    public string Reason { get; set; } = "";
}

/// <summary>보이는 알림 앱 하나 — 앱 선택 목록에 나옵니다.</summary>
public sealed class AppNote
{
    public string Pkg { get; set; } = "";
    public string Name { get; set; } = "";
    public long LastAt { get; set; }
}

/// <summary>앱 상태 — JSON 하나로 통째로 저장한다.</summary>
public sealed class AppState
{
    public bool Consented { get; set; }
    public long ConsentedAt { get; set; }
    public string? TokenProtected { get; set; }   // 보호해 둔 토큰
    public string Handle { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public List<string> SelectedPackages { get; set; } = new();
    public List<AppNote> Apps { get; set; } = new();
    public string? ServerOverride { get; set; }
    public long LastSentAt { get; set; }
    public long LastHeartbeatAt { get; set; }
    public string LastError { get; set; } = "";
    public List<QueueEntry> Queue { get; set; } = new();
    public List<LogEntry> Log { get; set; } = new();
    public bool StartWithWindows { get; set; }

    /// <summary>
    /// Paired depends only on a stored protected token, and JsonIgnore keeps this derived flag out
    /// of the saved JSON.
    /// </summary>
    [JsonIgnore] public bool Paired => !string.IsNullOrEmpty(TokenProtected);

    /// <summary>
    /// Never makes null properties such as TokenProtected and ServerOverride appear in the output
    /// as null instead of being omitted.
    /// </summary>
    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.Never };

    public string ToJson() => JsonSerializer.Serialize(this, Opt);
    public static AppState FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new AppState();
        // Malformed JSON, or the literal null, gives a fresh default state, which drops any stored
        // token, queue and log.
        try { return JsonSerializer.Deserialize<AppState>(json) ?? new AppState(); }
        catch { return new AppState(); }
    }

    public void QueueAdd(QueueEntry e, long now)
    {
        Queue.Add(e);
        // Only entries queued within one day of now, either side, survive, up to the last 50. An
        // entry with QueuedAt 0 is dropped, and a 51st fresh entry pushes out the first.
        Queue = Keep.Recent(Queue, x => x.QueuedAt, now, Keep.Day, Keep.QueueMax);
    }

    public void LogAdd(LogEntry e, long now)
    {
        Log.Add(e);
        // A maxAgeMs of 0 turns off the age filter, so the log is limited only to its last 30
        // entries.
        Log = Keep.Recent(Log, x => x.At, now, 0, Keep.LogMax);
        foreach (var l in Log)   // 24시간 지난 본문은 지운다 — 로그는 확인용이지 보관함이 아니다
            if (now - l.At > Keep.LogTextDropMs) { l.Title = ""; l.Text = ""; }
    }

    public bool NoteApp(string pkg, string name, long at)
    {
        // An empty package name is ignored and reports no change.
        if (string.IsNullOrEmpty(pkg)) return false;
        var found = Apps.Find(a => a.Pkg == pkg);
        if (found is null)
        {
            Apps.Add(new AppNote { Pkg = pkg, Name = name, LastAt = at });
            // The app list has no age limit and keeps only the last 60 entries; the new entry is
            // last, so it always stays.
            Apps = Keep.Recent(Apps, x => x.LastAt, at, 0, 60);
            return true;
        }
        // The name is always overwritten, but an older time never moves LastAt back. The result is
        // true when the name changed or the time moved forward.
        var changed = found.Name != name || found.LastAt < at;
        found.Name = name;
        if (found.LastAt < at) found.LastAt = at;
        return changed;
    }
}

/// <summary>보관 순수 로직 — 나이·개수로 거르고 순서는 유지한다.</summary>
public static class Keep
{
    public const long Hour = 3600_000L;
    public const long Day = 24 * Hour;
    public const int QueueMax = 50;   // 대기열 줄 수
    public const int LogMax = 30;     // 쪽지 로그 줄 수

    /// <summary>로그 본문을 지우는 나이.</summary>
    public const long LogTextDropMs = Day;

    /// <summary>
    /// A null list gives an empty result, and null items are skipped. With maxAgeMs &gt; 0, an item
    /// needs a positive time within maxAgeMs of now in either direction. A negative maxCount turns
    /// off the count limit, and 0 empties the result.
    /// </summary>
    public static List<T> Recent<T>(IReadOnlyList<T> items, Func<T, long> timeOf, long now, long maxAgeMs, int maxCount)
    {
        var kept = new List<T>();
        if (items is null) return kept;
        foreach (var it in items)
        {
            if (it is null) continue;
            var at = timeOf(it);
            if (maxAgeMs > 0 && !(at > 0 && Math.Abs(now - at) <= maxAgeMs)) continue;
            kept.Add(it);
        }
        if (maxCount >= 0 && kept.Count > maxCount) kept = kept.GetRange(kept.Count - maxCount, maxCount);
        return kept;
    }

    /// <summary>
    /// Tries of 1 or less gives 15 s, and each further try doubles the delay: 2 → 30 s, 5 → 240 s,
    /// 6 → 480 s. From 7 on the delay is capped at 600 s, and the shift stops at 6 so it cannot
    /// overflow.
    /// </summary>
    public static long RetryDelayMs(int tries)
    {
        var n = Math.Max(1, tries);
        return Math.Min(15_000L << Math.Min(n - 1, 6), 10 * 60_000L);
    }
}
