/*
 * Tests the app layer end to end against FakeServer and a temp folder read as the notification
 * center, where each toast is a file written by Toast. Engine writes a state file first and then
 * builds the engine the way Program does, so the engine loads that file. Started grants access and
 * runs one round; toasts present at that first poll are never reported, so only toasts a test adds
 * afterwards count as new.
 */
using Misarex.Pc.App;
using Misarex.Pc.Core;

namespace Misarex.Pc.Tests;

public class AppTests
{
    /// <summary>
    /// Dir() runs twice, so the notification folder and the state file live in separate
    /// directories.
    /// </summary>
    readonly string _center = Dir(), _statePath = Path.Combine(Dir(), "state.json");

    /// <summary>
    /// xUnit builds a new instance for each test, so each test points the source at its own folder.
    /// </summary>
    public AppTests() => Environment.SetEnvironmentVariable("NOTIFICATION_CENTER_DIR", _center);

    static string Dir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "misarex-test-" + Guid.NewGuid().ToString("N"))).FullName;

    // The engine as Program joins it: on the state file, the ApiClient and the ListenerSource.
    BackgroundEngine Engine(FakeServer server, bool paired = true, Action<AppState>? setUp = null)
    {
        // The token is stored protected, as PairAsync stores it, so the engine unprotects it to
        // "tok" and requests carry "Bearer tok". Unpaired engines get neither consent nor a token.
        var s = new AppState { Consented = paired, TokenProtected = paired ? TokenStore.Protect("tok") : null };
        // Every engine starts with this one selected package; the log and heartbeat assertions
        // depend on it.
        s.SelectedPackages.Add("com.kakaobank.channel");
        setUp?.Invoke(s);
        File.WriteAllText(_statePath, s.ToJson());
        return new BackgroundEngine(_statePath, server.Client(), new ListenerSource());
    }

    // A toast that Phone Link shows in the notification center.
    void Toast(uint id, params string[] texts)
        => File.WriteAllLines(Path.Combine(_center, id + ".txt"), new[] { "Microsoft.YourPhone_8wekyb3d8bbwe!App", "Phone Link" }.Concat(texts));

    static async Task<BackgroundEngine> Started(BackgroundEngine engine)
    {
        // The first round sees only toasts that were already present, which are not reported, so
        // later toasts count as new.
        Assert.True(await engine.Source.EnsureAccessAsync());
        await engine.RoundAsync();
        return engine;
    }

    /// <summary>
    /// Every request gets status 200; only paths ending in notify get the given body.
    /// </summary>
    static FakeServer NotifyAnswers(string json) => new(p => FakeServer.Reply(200, p.EndsWith("notify") ? json : "{}"));

    [Fact]
    public async Task A_phone_link_money_notice_is_sent_and_logged_with_the_servers_answer()
    {
        var server = NotifyAnswers("""{"result":"matched","amount":10000}""");
        var engine = await Started(Engine(server));
        // The last text line becomes the notice's app name, which PkgFor maps to the selected
        // package.
        Toast(7, "입금 알림", "홍길동 10,000원 입금", "카카오뱅크");
        await engine.RoundAsync();
        // Seen entries deconstruct into four parts: the second is the Authorization header and the
        // fourth the JSON body.
        var (_, auth, _, body) = Assert.Single(server.Seen, r => r.Url.EndsWith("notify"));
        Assert.Equal("Bearer tok", auth);
        Assert.Equal(("com.kakaobank.channel", "카카오뱅크", "입금 알림", "홍길동 10,000원 입금"),
            ((string)body["pkg"]!, (string)body["app"]!, (string)body["title"]!, (string)body["text"]!));
        // Reloading the file checks what Save wrote, not only what is in memory.
        var saved = BackgroundEngine.Load(_statePath);
        var log = Assert.Single(saved.Log);
        Assert.Equal(("matched", 10000L, "홍길동 10,000원 입금"), (log.Result, log.Amount, log.Text));
        Assert.Empty(saved.Queue);
        Assert.True(saved.LastSentAt > 0);
    }

    [Fact]
    public async Task Only_notices_of_selected_apps_reach_the_log_but_every_app_is_noted()
    {
        var server = NotifyAnswers("{}");
        var engine = await Started(Engine(server));
        // One unselected app with an amount and one selected app without: nothing is sent, only
        // the selected one is logged as skipped, yet both apps are noted.
        Toast(1, "엄마", "10,000원 보내줘", "카카오톡");
        Toast(2, "이벤트", "이번 주 혜택", "카카오뱅크");
        await engine.RoundAsync();
        Assert.DoesNotContain(server.Seen, r => r.Url.EndsWith("notify"));
        var log = Assert.Single(engine.State.Log);
        Assert.Equal(("카카오뱅크", "skipped", "no_money", "이벤트"), (log.App, log.Result, log.Reason, log.Title));
        Assert.Equal(["com.kakao.talk", "com.kakaobank.channel"], engine.State.Apps.Select(a => a.Pkg).OrderBy(p => p));
    }

    [Fact]
    public async Task A_failed_send_stays_queued_and_waits_before_the_next_try()
    {
        // The server lambda captures this flag, so flipping it later changes the replies.
        var fail = true;
        var server = new FakeServer(p => p.EndsWith("notify") && fail
            ? FakeServer.Reply(500, """{"error":"boom"}""") : FakeServer.Reply(200, """{"result":"held","amount":null}"""));
        var engine = await Started(Engine(server));
        Toast(3, "입금", "5,000원", "카카오뱅크");
        await engine.RoundAsync();
        // The second round falls inside the retry wait, so only one notify request is made.
        await engine.RoundAsync();
        Assert.Single(server.Seen, r => r.Url.EndsWith("notify"));
        Assert.Equal((1, "notify: 500 boom"), (Assert.Single(engine.State.Queue).Tries, engine.State.LastError));

        fail = false;   // a restart forgets the wait and sends the saved queue
        // A fresh engine on the same file and source has no retry waits in memory, so it sends the
        // saved entry at once.
        var again = new BackgroundEngine(_statePath, server.Client(), engine.Source);
        await again.RoundAsync();
        Assert.Empty(again.State.Queue);
        // A null amount in the reply is logged as -1.
        Assert.Equal(("held", -1L), (again.State.Log[0].Result, again.State.Log[0].Amount));
    }

    [Fact]
    public async Task Heartbeat_goes_every_five_minutes_with_the_listener_state_and_selected_apps()
    {
        var server = new FakeServer();
        var engine = await Started(Engine(server));
        // This round comes within five minutes of the one Started ran, so the single heartbeat
        // request is the one from that first round.
        await engine.RoundAsync();
        var (_, auth, _, body) = Assert.Single(server.Seen, r => r.Url.EndsWith("heartbeat"));
        Assert.Equal("Bearer tok", auth);
        // The exact body: listener state, selected packages and app version, in this key order.
        Assert.Equal($$"""{"listenerOn":true,"packages":["com.kakaobank.channel"],"appVersion":"{{Program.Version}}"}""", body.ToJsonString());
        Assert.True(engine.State.LastHeartbeatAt > 0);
    }

    [Fact]
    public async Task Pairing_stores_only_a_protected_token_and_a_failure_gives_its_word()
    {
        // A mutable tuple that the server lambda reads on each request; it is reassigned below to
        // switch the reply.
        var reply = (410, """{"error":"expired"}""");
        var server = new FakeServer(_ => FakeServer.Reply(reply.Item1, reply.Item2));
        var engine = Engine(server, paired: false);
        engine.Consent();
        // The expired reply comes back as its error word, and the engine stays unpaired.
        Assert.Equal("expired", await engine.PairAsync(" 123456 "));
        Assert.False(engine.Paired);

        reply = (200, """{"token":"tok-1","handle":"shop","displayName":"가게"}""");
        Assert.Null(await engine.PairAsync("123456"));
        var pair = server.Last("pair");
        // The code is sent trimmed, along with the machine name.
        Assert.Equal(("123456", Environment.MachineName), ((string)pair["code"]!, (string)pair["deviceName"]!));
        var saved = BackgroundEngine.Load(_statePath);
        Assert.True(saved.Consented && saved.ConsentedAt > 0);
        // The plain token never appears in the file, yet it unprotects back from it.
        Assert.DoesNotContain("tok-1", File.ReadAllText(_statePath));
        Assert.Equal(("tok-1", "shop", "가게"), (TokenStore.Unprotect(saved.TokenProtected), saved.Handle, saved.DisplayName));
    }

    [Fact]
    public async Task Unpair_clears_the_pairing_and_queue_only_when_the_server_agrees()
    {
        var code = 401;
        // The queue starts with one entry so the test can see it cleared.
        var engine = Engine(new FakeServer(_ => FakeServer.Reply(code, "{}")), setUp: s => s.Queue.Add(new QueueEntry { Id = "q" }));
        // A 401 leaves the pairing in place.
        Assert.False(await engine.UnpairAsync());
        Assert.True(engine.Paired);
        code = 200;
        Assert.True(await engine.UnpairAsync());
        var saved = BackgroundEngine.Load(_statePath);
        Assert.Equal((false, "", 0), (saved.Paired, saved.Handle, saved.Queue.Count));
    }

    [Fact]
    public async Task Test_and_sample_go_with_the_token_and_the_log_line()
    {
        var server = new FakeServer();
        var engine = Engine(server);
        Assert.True(await engine.TestAsync());
        Assert.Equal("Bearer tok", server.Seen[0].Auth);
        // The package is derived from the log entry's app name by PkgFor.
        Assert.True(await engine.SampleAsync(new LogEntry { App = "토스", Title = "입금", Text = "5원" }));
        var sample = server.Last("sample");
        Assert.Equal(("viva.republica.toss", "입금", "5원"), ((string)sample["pkg"]!, (string)sample["title"]!, (string)sample["text"]!));
    }

    [Fact]
    public async Task ListenerSource_reports_only_phone_link_toasts_that_appear_after_the_first_poll()
    {
        var source = new ListenerSource();
        // Present before access and the first poll, so it is never reported.
        Toast(1, "이미 떠 있던 알림", "1,000원", "카카오뱅크");
        Assert.True(await source.EnsureAccessAsync());
        Assert.Empty(await source.PollAsync());
        Toast(2, "엄마", "밥 먹었니", "메시지");
        // A toast from an app id other than Phone Link's is ignored.
        File.WriteAllLines(Path.Combine(_center, "3.txt"), ["Microsoft.OutlookForWindows", "Outlook", "메일", "본문"]);
        var n = Assert.Single(await source.PollAsync());
        // Key joins a prefix with the toast id. The last text line is the app name, the first is
        // the title, and the lines between are the Parts.
        Assert.Equal(("unl|2", "메시지", "엄마", "밥 먹었니"), (n.Key, n.AppName, n.Title, Assert.Single(n.Parts)));
        // A toast that has already been reported is not reported again.
        Assert.Empty(await source.PollAsync());

        // A folder that does not exist makes access denied.
        Environment.SetEnvironmentVariable("NOTIFICATION_CENTER_DIR", Path.Combine(_center, "missing"));
        var denied = new ListenerSource();
        Assert.False(await denied.EnsureAccessAsync());
        Assert.False(denied.Available);
    }

    [Fact]
    public void TokenStore_protects_and_unprotects_and_refuses_garbage()
    {
        var p = TokenStore.Protect("secret");
        Assert.NotNull(p);
        Assert.DoesNotContain("secret", p);
        Assert.Equal("secret", TokenStore.Unprotect(p));
        // A well-formed base64 string that was never protected unprotects to null.
        Assert.Null(TokenStore.Unprotect("bm90IHByb3RlY3RlZA=="));
        // An empty token is not protected at all: Protect returns null.
        Assert.Null(TokenStore.Protect(""));
    }

    [Fact]
    public void Start_with_windows_sets_and_clears_the_run_entry()
    {
        var engine = Engine(new FakeServer());
        engine.SetStartWithWindows(true);
        // Both the run entry and the saved flag follow each call.
        Assert.True(Startup.IsEnabled() && BackgroundEngine.Load(_statePath).StartWithWindows);
        engine.SetStartWithWindows(false);
        Assert.False(Startup.IsEnabled() || BackgroundEngine.Load(_statePath).StartWithWindows);
    }

    [Fact]
    public void A_second_launch_opens_the_window_of_an_instance_started_in_the_tray()
    {
        using var form = new MainForm(Engine(new FakeServer()));
        // PokeExisting is expected to reach this TrayContext and show the form.
        using var tray = new TrayContext(form);
        SingleInstance.PokeExisting();
        // Pumps messages for up to five seconds (100 × 50 ms) so the poke can be handled on this
        // thread.
        for (var i = 0; i < 100 && !form.Visible; i++) { Thread.Sleep(50); Application.DoEvents(); }
        Assert.True(form.Visible);
    }

    [Fact]
    public void Shot_writes_one_picture_per_tab()
    {
        var dir = Dir();
        // Main returns before creating the mutex, so this can run inside the test process.
        Assert.Equal(0, Program.Main(["--shot", dir]));
        Assert.Equal(["pc-apps.png", "pc-help.png", "pc-log.png", "pc-status.png"], Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f));
    }

    [Fact]
    public void The_apps_tab_marks_each_app_and_a_check_selects_it_and_closing_hides_the_window()
    {
        // Last-seen times 2 and 1 sort the messenger app first.
        var engine = Engine(new FakeServer(), setUp: s => {
            s.NoteApp("com.kakao.talk", "카카오톡", 2);
            s.NoteApp(PhoneApps.PkgFor("My Bank"), "My Bank", 1);
        });
        using var form = new MainForm(engine);
        form.Show();
        Application.DoEvents();
        var list = Find<CheckedListBox>(form)!;
        Assert.Equal(["카카오톡 [메신저]", "My Bank [은행]"], list.Items.Cast<string>());
        // Checking the second row, the bank app, saves its package immediately through ItemCheck.
        list.SetItemChecked(1, true);
        Assert.Contains(PhoneApps.PkgFor("My Bank"), BackgroundEngine.Load(_statePath).SelectedPackages);
        // A Close from code counts as a user close, so it is cancelled and the form is hidden, not
        // disposed.
        form.Close();
        Assert.False(form.IsDisposed || form.Visible);
    }

    /// <summary>
    /// Looks for a direct child of type T first, otherwise takes the first match found inside any
    /// child.
    /// </summary>
    static T? Find<T>(Control root) where T : Control
        => root.Controls.OfType<T>().FirstOrDefault() ?? root.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(f => f is not null);
}
