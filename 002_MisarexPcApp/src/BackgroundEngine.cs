/*
 * Runs the work behind the window. A two-second WinForms timer calls RoundAsync, which polls the
 * notification source, passes each notice to Processor.Evaluate with this engine as its context,
 * sends queue entries whose wait is over through ApiClient, and sends a heartbeat while paired.
 * AppState is the shared state, and each action that changes it ends in Save, which writes the
 * JSON file and raises Changed, the form's only signal. Retry waits and dedupe keys live only in
 * memory. Construct the engine, then call Start once; UI calls can run between a round's awaits.
 */
using Misarex.Pc.Core;

namespace Misarex.Pc.App;

// 뒤에서 도는 일: 알림 읽기 → 판정 → 대기열 → 서버 전송(재시도) → 로그, 하트비트. 화면은 Changed 로만 안다.
public sealed class BackgroundEngine : IProcessorContext {
    /// <summary>
    /// Five minutes in milliseconds: 5 × 60,000 = 300,000.
    /// </summary>
    const long HeartbeatMs = 5 * 60_000L;

    readonly string _statePath;
    readonly ApiClient _api;
    /// <summary>
    /// Pruned lazily inside FirstTime, so after each call it holds only keys whose expiry is still
    /// ahead.
    /// </summary>
    readonly Dictionary<string, long> _firstTime = new();   // 중복 키 → 만료 시각
    /// <summary>
    /// Held only in memory, so a new engine has no waits and tries every saved queue entry on its
    /// first round.
    /// </summary>
    readonly Dictionary<string, long> _retryAt = new();     // 대기열 id → 다음 시도 시각
    long _heartbeatDue;
    /// <summary>
    /// Set for the whole of RoundAsync, so a tick that fires while the previous round is still
    /// awaiting returns at once instead of running a second round over the same queue.
    /// </summary>
    bool _busy;

    public BackgroundEngine(string statePath, ApiClient api, INotificationSource source) {
        _statePath = statePath;
        _api = api;
        Source = source;
        State = Load(statePath);
    }

    public AppState State { get; }
    public INotificationSource Source { get; }
    public event Action? Changed;

    public bool Consented => State.Consented;
    public bool Paired => State.Paired;
    /// <summary>
    /// Wraps the selected package list in a set for the processor's Contains checks.
    /// </summary>
    public IReadOnlySet<string> SelectedPackages => new ReadOnlySetHashSet<string>(State.SelectedPackages);
    public long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Answers true once per key within ttlMs. Example: FirstTime("k", 60000) at t=0 stores 60000
    /// and returns true; at t=30000 it returns false; at t=60000 the entry counts as expired (≤
    /// now), is removed, and the call returns true again.
    /// </summary>
    public bool FirstTime(string key, long ttlMs) {
        var now = NowMs;
        // ToList materialises the expired keys first, because removing from a dictionary while
        // enumerating it throws.
        foreach (var k in _firstTime.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList()) _firstTime.Remove(k);
        if (_firstTime.ContainsKey(key)) return false;
        _firstTime[key] = now + ttlMs;
        return true;
    }

    // 파일이 없거나 깨졌으면 새 상태.
    public static AppState Load(string path) {
        // Program also calls this once, before the engine exists, to read the server override.
        try { return AppState.FromJson(File.ReadAllText(path)); } catch { return new AppState(); }
    }

    void Save() {
        try {
            // Creating the folder first lets the very first save succeed.
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            File.WriteAllText(_statePath, State.ToJson());
        } catch { /* 못 쓰면 다음 변경 때 다시 */ }
        // Raised even when the write failed, so the window still redraws from the in-memory state.
        Changed?.Invoke();
    }

    /// <summary>
    /// If unprotecting fails this yields an empty string rather than null, so the API calls always
    /// get a string.
    /// </summary>
    string Token => TokenStore.Unprotect(State.TokenProtected) ?? "";

    /// <summary>
    /// Awaits access first so Source.Available is settled before the first redraw and the first
    /// round. A WinForms timer raises its ticks on the UI thread.
    /// </summary>
    public async void Start() {
        await Source.EnsureAccessAsync();
        Changed?.Invoke();
        var timer = new System.Windows.Forms.Timer { Interval = 2000 };
        timer.Tick += async (_, _) => await RoundAsync();
        timer.Start();
    }

    // 한 바퀴: 새 알림 → 판정, 때가 된 대기열 전송, 하트비트.
    public async Task RoundAsync() {
        if (_busy) return;
        _busy = true;
        try {
            var notices = await Source.PollAsync();
            foreach (var n in notices) Take(n);
            // Saves only when notices arrived; SendDueAsync and HeartbeatAsync save for
            // themselves.
            if (notices.Count > 0) Save();
            await SendDueAsync();
            // _heartbeatDue starts at 0, so the first paired round sends a heartbeat immediately.
            if (Paired && NowMs >= _heartbeatDue) await HeartbeatAsync();
        } finally { _busy = false; }
    }

    /// <summary>
    /// Every notice records its app so the Apps tab can list it. A notice that is not enqueued is
    /// logged as skipped only for a selected app, which keeps other apps' text out of the log.
    /// </summary>
    void Take(PhoneNotice n) {
        var now = NowMs;
        var app = (n.AppName ?? "").Trim();
        var pkg = PhoneApps.PkgFor(app);
        State.NoteApp(pkg, app, now);
        var r = Processor.Evaluate(n, this);
        if (r.Decision == Decision.Enqueue && r.Item is { } i) {
            State.QueueAdd(new QueueEntry { Id = i.Id, Pkg = i.Pkg, App = i.App, Title = i.Title, Text = i.Text, PostedAt = i.PostedAt, QueuedAt = now }, now);
        } else if (State.SelectedPackages.Contains(pkg)) {
            State.LogAdd(new LogEntry { At = now, App = app, Result = "skipped", Reason = r.Reason, Title = Sanitizer.Title(n.Title), Text = Sanitizer.Text(NotiText.Join(n.Parts)) }, now);
        }
    }

    async Task SendDueAsync() {
        // Iterates a copy because successful sends remove entries from State.Queue inside the
        // loop.
        foreach (var e in State.Queue.ToList()) {
            // An entry with no recorded wait is sent at once.
            if (_retryAt.TryGetValue(e.Id, out var at) && NowMs < at) continue;
            var res = await _api.NotifyAsync(Token, new NotifyItem { Id = e.Id, Pkg = e.Pkg, App = e.App, Title = e.Title, Text = e.Text, PostedAt = e.PostedAt });
            var now = NowMs;
            if (res.Ok) {
                State.Queue.Remove(e);
                _retryAt.Remove(e.Id);
                State.LastSentAt = now;
                // -1 stands for no amount; the balloon and the log line both leave the sum out
                // when it is negative.
                var amount = res.Long("amount") ?? -1;
                var result = res.Str("result");
                State.LogAdd(new LogEntry { At = now, App = e.App, Title = e.Title, Text = e.Text, Result = result, Amount = amount }, now);
                TrayContext.Current?.ShowBalloon(e.App + " 알림을 보냈습니다" + (amount >= 0 ? $" — {amount:N0}원 " : " ") + MainForm.ResultText(result));
            } else {
                e.Tries++;
                State.LastError = Describe("notify", res);
                // Tries is incremented before the delay is computed, so the first failure asks
                // RetryDelayMs for the wait at 1.
                _retryAt[e.Id] = now + Keep.RetryDelayMs(e.Tries);
            }
            // Saved after each entry, so answers already received are on disk if a later send is
            // interrupted.
            Save();
        }
    }

    async Task HeartbeatAsync() {
        // The next due time is set before the call, so a failed heartbeat also waits five minutes
        // instead of retrying every round.
        _heartbeatDue = NowMs + HeartbeatMs;
        var res = await _api.HeartbeatAsync(Token, Source.Available, State.SelectedPackages, Program.Version);
        if (res.Ok) State.LastHeartbeatAt = NowMs;
        else State.LastError = Describe("heartbeat", res);
        Save();
    }

    /// <summary>
    /// Example: a 500 reply with error "boom" gives "notify: 500 boom", and a network failure gives
    /// "notify: network". Trim drops the trailing space when Error is empty.
    /// </summary>
    static string Describe(string what, ApiRes res) => what + ": " + (res.Network ? "network" : res.Code + " " + res.Error).Trim();

    public void Consent() {
        State.Consented = true;
        State.ConsentedAt = NowMs;
        Save();
    }

    // 성공이면 null, 실패면 ApiClient.PairError 의 낱말.
    public async Task<string?> PairAsync(string code) {
        var res = await _api.PairAsync(code.Trim(), Environment.MachineName, Program.Version);
        // A success whose token cannot be protected also takes the failure branch, so no token is
        // stored in plain form.
        var protectedToken = res.Ok ? TokenStore.Protect(res.Str("token")) : null;
        if (protectedToken is null) return ApiClient.PairError(res);
        State.TokenProtected = protectedToken;
        State.Handle = res.Str("handle");
        State.DisplayName = res.Str("displayName");
        // Zeroing the due time makes the next round send a heartbeat right after pairing.
        _heartbeatDue = 0;
        Save();
        return null;
    }

    public async Task<bool> TestAsync() => (await _api.TestAsync(Token)).Ok;

    public async Task<bool> SampleAsync(LogEntry e) => (await _api.SampleAsync(Token, PhoneApps.PkgFor(e.App), e.Title, e.Text)).Ok;

    /// <summary>
    /// The pairing and queue are cleared only after the server accepts; otherwise the engine stays
    /// paired.
    /// </summary>
    public async Task<bool> UnpairAsync() {
        var res = await _api.UnpairAsync(Token);
        if (!res.Ok) return false;
        State.TokenProtected = null;
        State.Handle = "";
        State.DisplayName = "";
        State.Queue.Clear();
        // Retry waits go with the queue so none remain for ids that no longer exist.
        _retryAt.Clear();
        Save();
        return true;
    }

    public void Select(string pkg, bool on) {
        // Removing first means selecting an already selected package does not add it a second
        // time.
        State.SelectedPackages.Remove(pkg);
        if (on) State.SelectedPackages.Add(pkg);
        Save();
    }

    public void SetStartWithWindows(bool on) {
        // The run entry is written before the flag, so if Startup.Set throws, the saved flag is
        // left unchanged.
        Startup.Set(on);
        State.StartWithWindows = on;
        Save();
    }
}
