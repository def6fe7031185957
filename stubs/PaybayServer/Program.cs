// Stand-in for the paybay app API (/paybay/api/app/), which can't be had here: a small working server on
// ASP.NET Core minimal API. It prints a 6-digit pairing code, valid 10 minutes and replaced after each pairing,
// hands out bearer tokens that unpair kills, reads the amount from each notice and matches it against the
// open orders given with --orders (they close when matched). Each request is printed on one line.
//   dotnet run --project stubs/PaybayServer -- --urls http://127.0.0.1:5080 --orders 10000,25000
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var orders = (builder.Configuration["orders"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList();
var tokens = new HashSet<string>();
var answers = new Dictionary<string, JsonObject>();   // notice id → first answer
var gate = new object();
var code = "";
var codeAt = DateTime.MinValue;
var wrong = 0;

void NewCode()
{
    code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    codeAt = DateTime.UtcNow;
    wrong = 0;
    Console.WriteLine($"pairing code: {code} (valid 10 minutes)");
}

IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);

bool Authorized(HttpRequest req)
{
    var auth = req.Headers.Authorization.ToString();
    lock (gate) return auth.StartsWith("Bearer ") && tokens.Contains(auth[7..]);
}

NewCode();
app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Path} {ctx.Response.StatusCode}");
});

var api = app.MapGroup("/paybay/api/app");
api.MapPost("/pair", (JsonObject body) =>
{
    lock (gate)
    {
        if (DateTime.UtcNow - codeAt > TimeSpan.FromMinutes(10)) { NewCode(); return Error(410, "expired"); }
        if (wrong >= 5) return Error(429, "rate_limited");
        if (body["code"]?.ToString() != code) { wrong++; return Error(400, "bad_code"); }
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        tokens.Add(token);
        Console.WriteLine($"paired {body["deviceName"]} ({body["kind"]} {body["appVersion"]})");
        NewCode();
        return Results.Json(new { token, handle = "seller", displayName = "페이베이 판매자" });
    }
});

var paired = api.MapGroup("").AddEndpointFilter(async (ctx, next) =>
    Authorized(ctx.HttpContext.Request) ? await next(ctx) : Error(401, "unauthorized"));
paired.MapPost("/heartbeat", () => Results.Json(new { }));
paired.MapPost("/test", () => Results.Json(new { }));
paired.MapPost("/sample", () => Results.Json(new { }));
paired.MapPost("/unpair", (HttpRequest req) =>
{
    lock (gate) tokens.Remove(req.Headers.Authorization.ToString()[7..]);
    return Results.Json(new { });
});
paired.MapPost("/notify", (JsonObject body) =>
{
    lock (gate)
    {
        var id = body["id"]?.ToString() ?? "";
        if (!answers.TryGetValue(id, out var answer))
        {
            var m = Regex.Match(body["title"]?.ToString() + "\n" + body["text"]?.ToString(), @"([0-9][0-9,]*)\s*원");
            long? amount = m.Success ? long.Parse(m.Groups[1].Value.Replace(",", "")) : null;
            var matched = amount is { } a && orders.Remove(a);
            answers[id] = answer = new JsonObject { ["result"] = matched ? "matched" : "held", ["amount"] = amount };
        }
        return Results.Json(answer);
    }
});

app.Run();
