// Plain stand-in for the remote-access server, the ObdaDor account API and the download area
// (shared/DESIGN.md section 5). Keeps everything in memory and logs every call.
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.FileProviders;
using System.Security.Cryptography;
using System.Text;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 1024 * 1024);
builder.Services.AddSingleton<State>();
var app = builder.Build();

app.Use(async (context, next) =>
{
    State.Log($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString}");
    await next();
});

var downloads = Path.GetFullPath(app.Configuration["Downloads"] ?? Path.Combine(app.Environment.ContentRootPath, "downloads"));
Directory.CreateDirectory(downloads);
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(downloads),
    RequestPath = "/downloads",
    ServeUnknownFileTypes = true
});

app.MapHub<ServiceHub>("/hubs/service");
app.MapHub<ViewerHub>("/hubs/viewer");

app.MapPost("/api/Connect", (ConnectRequest request, State state, HttpContext context) =>
{
    var device = state.DeviceByCode(request.ConnectCode);
    if (device is null)
    {
        return Results.Text("ID não encontrado.", statusCode: 404);
    }
    var authorised = request.Password is { Length: > 0 } password
        ? password == device.SessionPassword || password == device.UnattendedPassword
        : request.Ticket is { Length: > 0 } ticket && state.Tickets.TryRemove(ticket, out var code) && code == device.ConnectCode;
    if (!authorised)
    {
        State.Log($"Connect {request.ConnectCode}: refused.");
        return Results.Text("Senha incorreta.", statusCode: 401);
    }

    var session = new RemoteSession(State.NewKey(12), State.NewKey(24), device.DeviceId, request.RequesterName ?? string.Empty);
    state.Sessions[session.SessionId] = session;
    State.Log($"Connect {request.ConnectCode}: session {session.SessionId} for {session.RequesterName}.");
    // A JSON string written by hand, so '&' stays unescaped.
    return Results.Text($"\"https://{context.Request.Host}/viewer?sessionId={session.SessionId}&accessKey={session.AccessKey}\"", "application/json");
});

// The ObdaDor account API.
app.MapPost("/api/tray/login", (LoginRequest request, State state, HttpContext context, IConfiguration config) =>
{
    var empresa = (request.Empresa ?? string.Empty).Trim().ToLowerInvariant();
    var known = (config["Empresas"] ?? "demo,acme").Split(',', StringSplitOptions.TrimEntries);
    if (!known.Contains(empresa))
    {
        return Results.Json(new { erro = $"Empresa \"{request.Empresa}\" não encontrada." }, statusCode: 404);
    }
    var login = new PendingLogin(State.NewKey(16), empresa);
    state.Logins[login.LoginId] = login;
    return Results.Json(new { loginId = login.LoginId, url = $"https://{context.Request.Host}/login/{login.LoginId}" });
});

app.MapGet("/login/{loginId}", (string loginId, State state) =>
{
    if (!state.Logins.TryGetValue(loginId, out var login))
    {
        return Results.Text("Login desconhecido.", statusCode: 404);
    }
    login.Token ??= state.SignIn(login.Empresa);
    State.Log($"Login {loginId} confirmed for {login.Empresa}.");
    return Results.Content("<html><body><h1>Entrada confirmada</h1><p>Pode voltar ao ObdaDor Remotely.</p></body></html>", "text/html");
});

app.MapGet("/api/tray/login/{loginId}", (string loginId, State state) =>
{
    if (!state.Logins.TryGetValue(loginId, out var login))
    {
        return Results.Json(new { erro = "Login expirado." }, statusCode: 404);
    }
    return login.Token is null
        ? Results.StatusCode(202)
        : Results.Json(new { token = login.Token, conta = state.Accounts[login.Token] });
});

app.MapGet("/api/tray/conta", (HttpContext context, State state) =>
    state.AccountOf(context) is { } account ? Results.Json(account) : Results.StatusCode(401));

app.MapPost("/api/tray/acesso-remoto", (RemoteAccessRequest request, HttpContext context, State state) =>
{
    if (state.AccountOf(context) is not { AcessoRemoto: true })
    {
        return Results.StatusCode(401);
    }
    var ticket = State.NewKey(24);
    state.Tickets[ticket] = request.ConnectCode;
    State.Log($"Ticket issued for {request.ConnectCode}.");
    return Results.Json(new { ticket });
});

app.MapGet("/contatos", () => Results.Content("<html><body><h1>Contatos ObdaDor</h1></body></html>", "text/html"));

app.Run();

record ConnectRequest(string ConnectCode, string? Password, string? RequesterName, string? Ticket);
record LoginRequest(string? Empresa);
record RemoteAccessRequest(string ConnectCode);
record Account(string Nome, string Email, string EmpresaNome, string EmpresaSlug, string Plano, string PlanoNome, string Papel, bool AcessoRemoto);

class PendingLogin(string loginId, string empresa)
{
    public string LoginId { get; } = loginId;
    public string Empresa { get; } = empresa;
    public string? Token { get; set; }
}

class Device
{
    public required string DeviceId { get; init; }
    public required string ConnectCode { get; init; }
    public string MachineName { get; set; } = string.Empty;
    public string SessionPassword { get; set; } = string.Empty;
    public string? UnattendedPassword { get; set; }
    public string? AgentConnectionId { get; set; }
}

class RemoteSession(string sessionId, string accessKey, string deviceId, string requesterName)
{
    public string SessionId { get; } = sessionId;
    public string AccessKey { get; } = accessKey;
    public string DeviceId { get; } = deviceId;
    public string RequesterName { get; set; } = requesterName;
    public string? ViewerConnectionId { get; set; }
    public RemoteScreen? Screen { get; set; }
}

class State
{
    public System.Collections.Concurrent.ConcurrentDictionary<string, Device> Devices { get; } = new();
    public System.Collections.Concurrent.ConcurrentDictionary<string, RemoteSession> Sessions { get; } = new();
    public System.Collections.Concurrent.ConcurrentDictionary<string, string> Tickets { get; } = new();
    public System.Collections.Concurrent.ConcurrentDictionary<string, PendingLogin> Logins { get; } = new();
    public System.Collections.Concurrent.ConcurrentDictionary<string, Account> Accounts { get; } = new();

    public static void Log(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");

    public static string NewKey(int length) =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(length)).ToLowerInvariant()[..length];

    public static string NewPassword() =>
        RandomNumberGenerator.GetString("abcdefghjkmnpqrstuvwxyz23456789", 6);

    /// <summary>The same device always gets the same 9-digit code.</summary>
    public static string CodeFor(string deviceId)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(deviceId.ToLowerInvariant()));
        return (100_000_000 + BitConverter.ToUInt32(hash) % 900_000_000).ToString();
    }

    public Device? DeviceByCode(string code) =>
        Devices.Values.FirstOrDefault(d => d.ConnectCode == code && d.AgentConnectionId is not null);

    public Device? DeviceByAgent(string connectionId) =>
        Devices.Values.FirstOrDefault(d => d.AgentConnectionId == connectionId);

    public RemoteSession? SessionByViewer(string connectionId) =>
        Sessions.Values.FirstOrDefault(s => s.ViewerConnectionId == connectionId);

    /// <summary>Stands in for the sign-in only: it sells no plan, so no account has one or unattended access.</summary>
    public string SignIn(string empresa)
    {
        var token = NewKey(32);
        Accounts[token] = new Account(
            "Usuário " + empresa,
            "usuario@" + empresa + ".example",
            char.ToUpperInvariant(empresa[0]) + empresa[1..],
            empresa,
            Plano: string.Empty,
            PlanoNome: string.Empty,
            "admin",
            AcessoRemoto: false);
        return token;
    }

    public Account? AccountOf(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && Accounts.TryGetValue(header[7..], out var account) ? account : null;
    }
}
