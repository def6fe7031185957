/*
 * Checks the PC app's core through its public calls. ApiClient is driven through FakeServer, an
 * in-process HTTP handler that records each request and returns a chosen answer. The other tests
 * cover Processor's enqueue-or-skip decision over a BackgroundEngine, the text rules and toast
 * parsing, and AppState's persistence, bounded lists and retry backoff. Parallel test runs are
 * disabled for the whole assembly.
 */
using System.Net;
using System.Text.Json.Nodes;
using Misarex.Pc.App;
using Misarex.Pc.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Misarex.Pc.Tests;

/// <summary>Answers the ApiClient in place of the server and keeps what each request carried.</summary>
public sealed class FakeServer(Func<string, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Each request is appended in send order with its full URL, its Authorization header text
    /// (null when absent), its User-Agent text and its parsed JSON body.
    /// </summary>
    public readonly List<(string Url, string? Auth, string Agent, JsonObject Body)> Seen = new();

    /// <summary>
    /// Every path gets the same status and body; by default that is 200 with an empty JSON object.
    /// </summary>
    public FakeServer(int code = 200, string json = "{}") : this(_ => Reply(code, json)) { }

    /// <summary>
    /// Any int is cast straight to a status, so 502 with "&lt;html&gt;" yields a non-JSON error
    /// response.
    /// </summary>
    public static HttpResponseMessage Reply(int code, string json) => new((HttpStatusCode)code) { Content = new StringContent(json) };

    /// <summary>
    /// Routes ApiClient's requests into this handler so nothing leaves the process; the base URL
    /// and the version here are what the URL and user-agent assertions expect.
    /// </summary>
    public ApiClient Client() => new(new HttpClient(this), "http://paybay.test/", "1.2.3");

    /// <summary>
    /// Matching on "/" plus the path keeps "pair" from matching a URL ending in "/unpair". LINQ's
    /// Last throws if no recorded request matches.
    /// </summary>
    public JsonObject Last(string path) => Seen.Last(r => r.Url.EndsWith("/" + path)).Body;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // A token that is already cancelled throws here, before anything is recorded or answered.
        ct.ThrowIfCancellationRequested();
        // Every call is expected to carry a JSON body, even test and unpair, which send "{}"; a
        // non-JSON body would fail the parse below.
        var body = await req.Content!.ReadAsStringAsync();
        Seen.Add((req.RequestUri!.ToString(), req.Headers.Authorization?.ToString(), req.Headers.UserAgent.ToString(), JsonNode.Parse(body)!.AsObject()));
        // The answer sees only the path, such as "/paybay/api/app/pair". A throwing answer stands
        // in for a transport failure after the request is recorded.
        return answer(req.RequestUri.AbsolutePath);
    }
}

public class ApiClientTests
{
    /// <summary>
    /// Each row holds the path, the call and the exact serialized body, so property names, casing
    /// and order must all match.
    /// </summary>
    public static TheoryData<string, Func<ApiClient, Task<ApiRes>>, string> Calls => new()
    {
        { "pair", c => c.PairAsync("123456", "PC-1", "1.2.3"), """{"code":"123456","deviceName":"PC-1","appVersion":"1.2.3","kind":"pc"}""" },
        { "heartbeat", c => c.HeartbeatAsync("tok", true, ["a.b", "c.d"], "1.2.3"), """{"listenerOn":true,"packages":["a.b","c.d"],"appVersion":"1.2.3"}""" },
        { "notify", c => c.NotifyAsync("tok", new NotifyItem { Id = "pc-1", Pkg = "p", App = "A", Title = "T", Text = "X", PostedAt = 5 }),
            """{"id":"pc-1","pkg":"p","app":"A","title":"T","text":"X","postedAt":5}""" },
        { "test", c => c.TestAsync("tok"), "{}" },
        { "unpair", c => c.UnpairAsync("tok"), "{}" },
        { "sample", c => c.SampleAsync("tok", "p", "T", "X"), """{"pkg":"p","title":"T","text":"X"}""" },
    };

    [Theory, MemberData(nameof(Calls))]
    public async Task Each_call_posts_its_path_headers_and_body(string path, Func<ApiClient, Task<ApiRes>> call, string body)
    {
        var server = new FakeServer();
        Assert.True((await call(server.Client())).Ok);
        var (url, auth, agent, json) = Assert.Single(server.Seen);
        Assert.Equal("http://paybay.test/paybay/api/app/" + path, url);
        // Only pair goes out without the bearer token.
        Assert.Equal(path == "pair" ? null : "Bearer tok", auth);
        Assert.Equal("Misarex-PC/1.2.3 (Windows)", agent);
        Assert.Equal(body, json.ToJsonString());
    }

    [Fact]
    public async Task Transport_failures_are_code_0_other_bodies_keep_their_status_and_cancellation_throws()
    {
        // A thrown HttpRequestException comes back as a result flagged Network rather than as an
        // exception.
        Assert.True((await new FakeServer(_ => throw new HttpRequestException("down")).Client().TestAsync("t")).Network);
        // HttpClient's own timeout surfaces as a cancellation while the caller's token is not cancelled.
        Assert.True((await new FakeServer(_ => throw new TaskCanceledException()).Client().TestAsync("t")).Network);
        // A non-JSON error body keeps its status code, reports not Ok and leaves Json null.
        var html = await new FakeServer(502, "<html>").Client().TestAsync("t");
        Assert.Equal((502, false, null), (html.Code, html.Ok, html.Json));
        // A caller token cancelled up front propagates as an exception, unlike the timeout case
        // above, which is reported as Network.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new FakeServer().Client().TestAsync("t", new CancellationToken(true)));
    }

    /// <summary>
    /// 410 and 429 map by status alone. A 400 is bad_code even when its body says expired. A 403
    /// takes the body's error word. A 200 without a body and a 500 with an unknown error both give
    /// server.
    /// </summary>
    [Theory]
    [InlineData(0, "", "network")]
    [InlineData(410, "", "expired")]
    [InlineData(429, "", "rate_limited")]
    [InlineData(400, """{"error":"expired"}""", "bad_code")]
    [InlineData(200, "", "server")]
    [InlineData(403, """{"error":"rate_limited"}""", "rate_limited")]
    [InlineData(500, """{"error":"boom"}""", "server")]
    public void PairError_maps_the_answer_to_its_word(int code, string json, string word)
        => Assert.Equal(word, ApiClient.PairError(new ApiRes { Code = code, Json = json.Length > 0 ? JsonNode.Parse(json) : null }));
}

public class ProcessorTests
{
    // The program's own context: the engine over its state.
    static BackgroundEngine Context(bool consented = true, bool paired = true)
    {
        // A fresh temp path per context keeps engines from sharing a state file.
        var e = new BackgroundEngine(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"), new FakeServer().Client(), new ListenerSource());
        e.State.Consented = consented;
        // Any non-null protected token counts as paired; null makes the engine not ready.
        e.State.TokenProtected = paired ? "protected" : null;
        // Only this package is selected, so a notice whose app name maps to it passes the
        // selection check and another app's name gives not_selected.
        e.State.SelectedPackages.Add("com.kakaobank.channel");
        return e;
    }

    internal static PhoneNotice Notice(string app, string title, params string[] parts)
    {
        // Each notice gets a random key, so duplicate detection cannot rely on the key alone.
        var n = new PhoneNotice { Key = Guid.NewGuid().ToString(), AppName = app, Title = title };
        n.Parts.AddRange(parts);
        return n;
    }

    [Fact]
    public void Evaluate_enqueues_a_cleaned_money_notice_of_a_selected_app()
    {
        // Worked case: the padded app name is trimmed and mapped to the selected package. The
        // title amount survives. The balance figure becomes a placeholder, the account number is
        // masked, and the parts are joined by a newline. PostedAtMs passes through as PostedAt.
        var n = Notice(" 카카오뱅크 ", "입금 10,000원", "잔액 1,234,000원", "계좌 110-123-456789");
        n.PostedAtMs = 42;
        var r = Processor.Evaluate(n, Context());
        Assert.Equal(Decision.Enqueue, r.Decision);
        Assert.Matches("^pc-[0-9a-f]{32}$", r.Item!.Id);
        Assert.Equal(("com.kakaobank.channel", "카카오뱅크", "입금 10,000원", "잔액 [생략]\n계좌 [번호]", 42L),
            (r.Item.Pkg, r.Item.App, r.Item.Title, r.Item.Text, r.Item.PostedAt));
    }

    [Fact]
    public void Evaluate_skips_with_its_reason_in_order()
    {
        // The readiness check, meaning consent plus pairing, comes before selection, then empty,
        // then no_money, then duplicate.
        Assert.Equal("not_ready", Processor.Evaluate(Notice("카카오뱅크", "입금 1원"), Context(consented: false)).Reason);
        Assert.Equal("not_ready", Processor.Evaluate(Notice("카카오뱅크", "입금 1원"), Context(paired: false)).Reason);
        var ctx = Context();
        string Reason(PhoneNotice n) => Processor.Evaluate(n, ctx).Reason;
        Assert.Equal("not_selected", Reason(Notice("토스", "입금 1원")));
        Assert.Equal("empty", Reason(Notice("카카오뱅크", "", " ")));
        Assert.Equal("no_money", Reason(Notice("카카오뱅크", "이벤트 안내", "3일까지")));
        var money = Notice("카카오뱅크", "입금 5,000원", "잔액 10,000원");
        // This first evaluation enqueues and is remembered by the shared engine, so evaluating the
        // same notice again reports duplicate.
        Assert.Equal(Decision.Enqueue, Processor.Evaluate(money, ctx).Decision);
        Assert.Equal("duplicate", Reason(money));
        // Another key, the same text once the balance is masked.
        Assert.Equal("duplicate", Reason(Notice("카카오뱅크", "입금 5,000원", "잔액 20,000원")));
    }
}

public class TextRuleTests
{
    /// <summary>
    /// Balance figures and long digit runs, even ones containing masked stars, are replaced, while
    /// amounts followed by the won sign stay, seven digits included. Null cleans to an empty
    /// string.
    /// </summary>
    [Theory]
    [InlineData("잔액: 1,234,000원 남음", "잔액 [생략] 남음")]
    [InlineData("계좌 110-***-123456 입금", "계좌 [번호] 입금")]
    [InlineData("승인번호 12345678", "승인번호 [번호]")]
    [InlineData("입금 1234567 원", "입금 1234567 원")]
    [InlineData("입금 1,234,567원", "입금 1,234,567원")]
    [InlineData(null, "")]
    public void Sanitizer_masks_balances_and_long_numbers_but_not_amounts(string? input, string expected)
        => Assert.Equal(expected, Sanitizer.Clean(input));

    [Fact]
    public void Sanitizer_cuts_without_leaving_half_a_surrogate_pair()
    {
        // 199 letters plus a two-char emoji is 201 chars. The cut point falls inside the pair, so
        // the whole pair is dropped, leaving 199.
        Assert.Equal(199, Sanitizer.Title(new string('a', 199) + "😀").Length);
        Assert.Equal(Sanitizer.TextMax, Sanitizer.Text(new string('a', 2000)).Length);
    }

    [Fact]
    public void NotiText_joins_lines_and_finds_money_and_banks()
    {
        // Lines are trimmed and blanks dropped, and a line found inside another line, such as
        // "10,000원" or "잔액", is discarded. A null list joins to "".
        Assert.Equal("홍길동 10,000원 입금\n잔액 5원", NotiText.Join(["10,000원", "잔액 5원", "홍길동 10,000원 입금", " 잔액 ", ""]));
        Assert.Equal("", NotiText.Join(null));
        // A hint needs a digit next to a won marker, either "5원" or "￦5". A bare "5" or a bare "원"
        // is not enough.
        Assert.True(NotiText.HasMoneyHint("입금", "5원"));
        Assert.True(NotiText.HasMoneyHint("￦5", null));
        Assert.False(NotiText.HasMoneyHint("입금 5", null));
        Assert.False(NotiText.HasMoneyHint("원", ""));
        // The bank check ignores case.
        Assert.True(NotiText.LooksLikeBank("My BANK"));
        Assert.False(NotiText.LooksLikeBank("카카오톡"));
    }

    [Fact]
    public void PhoneApps_maps_names_to_packages()
    {
        // Names are trimmed, runs of spaces collapse and case is ignored. An unknown name gets
        // "phonelink." plus ten hex chars derived from the normalized name, so whitespace variants
        // share one package.
        Assert.Equal("com.kakaobank.channel", PhoneApps.PkgFor(" 카카오뱅크 "));
        Assert.Equal("viva.republica.toss", PhoneApps.PkgFor("Toss   Bank"));
        Assert.Equal("com.kakao.talk", PhoneApps.PkgFor("KakaoTalk"));
        Assert.Equal("phonelink.e3b0c44298", PhoneApps.PkgFor("  "));
        Assert.Matches("^phonelink\\.[0-9a-f]{10}$", PhoneApps.PkgFor("도착함"));
        Assert.Equal(PhoneApps.PkgFor("도착함"), PhoneApps.PkgFor(" 도착함  "));
        Assert.True(PhoneApps.IsKnownBank("TOSS"));
        Assert.False(PhoneApps.IsKnownBank("카카오톡"));
        Assert.True(PhoneApps.IsKnownMessenger("Line"));
    }

    [Fact]
    public void ToastParser_reads_title_parts_and_the_first_attribution()
    {
        // The namespace is ignored, the first text becomes the title, and empty attributions and
        // whitespace-only texts are skipped. The first non-empty attribution wins.
        var c = ToastParser.Parse("""
            <toast xmlns="urn:x"><visual><binding template="ToastGeneric">
              <text>입금</text><text placement="attribution"></text><text>홍길동 5원</text>
              <text placement="attribution">via 카카오뱅크</text><text> </text><text>잔액</text>
            </binding></visual></toast>
            """);
        Assert.Equal(("입금", "via 카카오뱅크"), (c.Title, c.Attribution));
        Assert.Equal(["홍길동 5원", "잔액"], c.Parts);
        // A header title, once trimmed, takes the place of the attribution text.
        Assert.Equal("토스", ToastParser.Parse("<toast><header title=' 토스 '/><text placement='attribution'>x</text></toast>").Attribution);
        // Malformed XML gives an empty title instead of throwing.
        Assert.Equal("", ToastParser.Parse("<toast><text>").Title);
    }
}

public class AppStateTests
{
    /// <summary>
    /// A fixed epoch-millisecond clock makes the age cutoffs deterministic.
    /// </summary>
    const long Now = 1_800_000_000_000L;

    [Fact]
    public void State_round_trips_through_json_and_bad_json_gives_a_fresh_state()
    {
        var s = new AppState { Consented = true, TokenProtected = "p", Handle = "h" };
        s.Queue.Add(new QueueEntry { Id = "q", Tries = 2 });
        var json = s.ToJson();
        // The JSON is indented and writes nulls. Paired is not stored but is recomputed from
        // TokenProtected on load.
        Assert.Contains("\"ServerOverride\": null", json);
        Assert.DoesNotContain("Paired", json);
        var back = AppState.FromJson(json);
        Assert.Equal((true, "p", "h", true, 2), (back.Consented, back.TokenProtected, back.Handle, back.Paired, back.Queue[0].Tries));
        // Invalid or blank JSON yields a default state instead of an error.
        Assert.False(AppState.FromJson("{not json").Consented);
        Assert.Empty(AppState.FromJson(" ").Queue);
    }

    [Fact]
    public void QueueAdd_drops_stale_entries_and_keeps_the_last_fifty()
    {
        var s = new AppState();
        // One entry just past a day old and one with QueuedAt zero are both treated as stale and
        // removed. After 51 adds the cap of 50 trims n0, leaving n1 to n50.
        s.Queue.Add(new QueueEntry { Id = "old", QueuedAt = Now - Keep.Day - 1 });
        s.Queue.Add(new QueueEntry { Id = "zero" });
        for (var i = 0; i < 51; i++) s.QueueAdd(new QueueEntry { Id = "n" + i, QueuedAt = Now }, Now);
        Assert.Equal(50, s.Queue.Count);
        Assert.Equal("n1", s.Queue[0].Id);
    }

    [Fact]
    public void LogAdd_keeps_thirty_and_blanks_bodies_older_than_a_day()
    {
        var s = new AppState();
        // An entry older than LogTextDropMs keeps its slot but loses its title and text. Thirty
        // newer adds then push it out, and n0 becomes the oldest entry, at index 0.
        s.LogAdd(new LogEntry { At = Now - Keep.LogTextDropMs - 1, Title = "t", Text = "x" }, Now);
        Assert.Equal(("", ""), (s.Log[0].Title, s.Log[0].Text));
        for (var i = 0; i < 30; i++) s.LogAdd(new LogEntry { At = Now, Title = "n" + i }, Now);
        Assert.Equal(30, s.Log.Count);
        Assert.Equal("n0", s.Log[0].Title);
    }

    [Fact]
    public void NoteApp_records_new_apps_moves_forward_only_and_keeps_sixty()
    {
        var s = new AppState();
        // An empty package is rejected. An earlier time with the same name changes nothing, while
        // a new name is taken without moving LastAt back from 10. Sixty newer apps then evict p.
        Assert.False(s.NoteApp("", "x", 1));
        Assert.True(s.NoteApp("p", "A", 10));
        Assert.False(s.NoteApp("p", "A", 5));
        Assert.True(s.NoteApp("p", "B", 5));
        Assert.Equal(("B", 10L), (s.Apps[0].Name, s.Apps[0].LastAt));
        for (var i = 0; i < 60; i++) s.NoteApp("q" + i, "Q", 100);
        Assert.Equal(60, s.Apps.Count);
        Assert.DoesNotContain(s.Apps, a => a.Pkg == "p");
    }

    /// <summary>
    /// The delay is 15 s times 2^(tries-1), with 0 treated as 1, and capped at 600 s. Tries 6 gives
    /// 480 s, and tries 7 would be 960 s, so it is clamped.
    /// </summary>
    [Theory]
    [InlineData(0, 15_000)]
    [InlineData(1, 15_000)]
    [InlineData(2, 30_000)]
    [InlineData(6, 480_000)]
    [InlineData(7, 600_000)]
    [InlineData(100, 600_000)]
    public void RetryDelay_doubles_from_fifteen_seconds_to_ten_minutes(int tries, long ms) => Assert.Equal(ms, Keep.RetryDelayMs(tries));
}
