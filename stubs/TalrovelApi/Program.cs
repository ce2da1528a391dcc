// Stand-in for the TALROVEL API and its Discord sign-in, so that the launcher can be run and tested
// without the real servers. It follows ../shared/API.md and keeps every state in memory. Its
// /stub/... calls play matchmaking and the BlackSecurity client.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
var minVersion = app.Configuration["minVersion"];
var heartbeatSeconds = app.Configuration.GetValue("heartbeatSeconds", 30);

var players = new ConcurrentDictionary<string, Player>();   // by display name
var sessions = new ConcurrentDictionary<string, Player>();  // by access token
var linkCodes = new ConcurrentDictionary<string, bool>();   // codes not used yet

const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

IResult Error(int status, string code, string message) =>
    Results.Json(new { code, message }, statusCode: status);

Player? SignedIn(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && sessions.TryGetValue(header["Bearer ".Length..], out var player) ? player : null;
}

IResult WithPlayer(HttpRequest request, Func<Player, IResult> answer) =>
    SignedIn(request) is { } player ? answer(player) : Error(401, "UNAUTHORIZED", "Sessão expirada. Entre novamente.");

// ── Sign-in ──────────────────────────────────────────────────────────────────

app.MapGet("/auth/discord/login", (string redirect_uri) => Results.Content($"""
    <html><body><h1>Entrar com Discord</h1>
    <form method="post">
      <input type="hidden" name="redirect_uri" value="{WebUtility.HtmlEncode(redirect_uri)}">
      <label>Nome <input name="displayName"></label>
      <label>Discord <input name="discordTag"></label>
      <button name="action" value="login">Entrar</button>
      <button name="action" value="cancel">Cancelar</button>
    </form></body></html>
    """, "text/html; charset=utf-8"));

app.MapPost("/auth/discord/login", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var redirect = form["redirect_uri"].ToString();
    if (form["action"] == "cancel")
        return Results.Redirect(redirect + "?error=access_denied");

    var name = form["displayName"].ToString();
    var player = players.GetOrAdd(name, _ => new Player { DisplayName = name });
    player.DiscordTag = form["discordTag"].ToString();
    var token = RandomNumberGenerator.GetHexString(32);
    sessions[token] = player;
    return Results.Redirect(redirect + "?token=" + token);
});

app.MapGet("/auth/me", (HttpRequest request) =>
    WithPlayer(request, p => Results.Json(new { p.DisplayName, p.DiscordTag })));

// ── Launcher ─────────────────────────────────────────────────────────────────

app.MapGet("/launcher/me", (HttpRequest request) =>
    WithPlayer(request, p => Results.Json(new { p.Linked })));

app.MapPost("/launcher/link", (HttpRequest request, LinkBody body) => WithPlayer(request, p =>
{
    if (!linkCodes.TryRemove(body.LinkCode, out _))
        return Error(400, "INVALID_LINK_CODE", "Código de vínculo inválido ou já usado.");
    p.Linked = true;
    p.OrgSlug = body.OrgSlug;
    return Results.NoContent();
}));

app.MapPost("/launcher/enter-match", (HttpRequest request) => WithPlayer(request, p =>
{
    if (!p.Linked)
        return Error(403, "NOT_LINKED", "Vincule sua conta ao BlackSecurity antes de entrar.");
    if (p.ActiveMatchId is not { } match)
        return Error(409, "NO_ACTIVE_MATCH", "Você não está em nenhuma partida agora.");

    p.Ticket = RandomNumberGenerator.GetHexString(24);
    p.AcReady = false;
    return Results.Json(new { matchId = match, deepLink = $"blacksecurity://join?match={Uri.EscapeDataString(match)}&ticket={p.Ticket}" });
}));

app.MapGet("/launcher/ac-status", (HttpRequest request) =>
    WithPlayer(request, p => Results.Json(new { acReady = p.AcReady })));

app.MapPost("/launcher/heartbeat", (HttpRequest request, HeartbeatBody body) => WithPlayer(request, p =>
{
    p.EnteredMatchId = body.EnteredMatchId;
    p.Checklist = body.Checklist;
    return Results.Json(new { intervalSeconds = heartbeatSeconds, activeMatchId = p.ActiveMatchId, launcherHold = p.LauncherHold });
}));

app.MapGet("/launcher/min-version", () => Results.Json(new { minVersion }));

// ── Stand-in only: matchmaking and the BlackSecurity client ──────────────────

app.MapPost("/stub/link-codes", () =>
{
    var code = RandomNumberGenerator.GetString(CodeChars, 8);
    linkCodes[code] = true;
    return Results.Json(new { linkCode = code });
});

app.MapPost("/stub/players/{displayName}/match", (string displayName, MatchBody body) =>
{
    var player = players.GetOrAdd(displayName, _ => new Player { DisplayName = displayName });
    player.ActiveMatchId = body.ActiveMatchId;
    player.LauncherHold = body.LauncherHold;
    return Results.NoContent();
});

app.MapPost("/stub/anticheat", (string ticket) =>
{
    var player = players.Values.FirstOrDefault(p => p.Ticket == ticket);
    if (player == null)
        return Error(404, "UNKNOWN_TICKET", "Ticket desconhecido.");
    player.AcReady = true;
    return Results.NoContent();
});

app.MapGet("/stub/players/{displayName}", (string displayName) =>
    players.TryGetValue(displayName, out var player) ? Results.Json(player) : Error(404, "UNKNOWN_PLAYER", "Jogador desconhecido."));

app.Run();

record LinkBody(string LinkCode, string? OrgSlug);
record Checklist(bool AnticheatInstalled, bool AnticheatClientOpen);
record HeartbeatBody(string? EnteredMatchId, Checklist? Checklist);
record MatchBody(string? ActiveMatchId, string? LauncherHold);

class Player
{
    public string DisplayName { get; init; } = "";
    public string DiscordTag { get; set; } = "";
    public bool Linked { get; set; }
    public string? OrgSlug { get; set; }
    public string? ActiveMatchId { get; set; }
    public string? LauncherHold { get; set; }
    public string? EnteredMatchId { get; set; }
    public Checklist? Checklist { get; set; }
    public string? Ticket { get; set; }
    public bool AcReady { get; set; }
}
