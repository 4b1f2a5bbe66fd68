// Plain stand-in for the LocalSystem service the tray talks to over the pipe zalrenia_tray
// (shared/DESIGN.md section 6). Answers each operation from its own small in-memory state. A line
// typed on its console is a chat message from the person connected ("/digitando" toggles their
// typing). --blank-code answers a blank connect code.
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;

var blankCode = args.Contains("--blank-code");
var state = new ServiceState(blankCode ? string.Empty : RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString());
Log($"serving the pipe zalrenia_tray; connect code '{state.ConnectCode}'");

_ = Task.Run(() =>
{
    var typing = false;
    while (Console.ReadLine() is { } line)
    {
        if (line.Trim() == "/digitando")
        {
            typing = !typing;
            state.SetTyping(ServiceState.Operator, typing);
        }
        else if (line.Trim().Length > 0)
        {
            state.AddChat(ServiceState.Operator, line.Trim(), fromOperator: true);
        }
    }
});

while (true)
{
    var pipe = new NamedPipeServerStream("zalrenia_tray", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    await pipe.WaitForConnectionAsync();
    _ = Serve(pipe);
}

async Task Serve(NamedPipeServerStream pipe)
{
    await using (pipe)
    {
        try
        {
            using var reader = new StreamReader(pipe, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            // A probe connects and leaves without a request.
            if (await reader.ReadLineAsync() is not { Length: > 0 } line)
            {
                return;
            }
            var request = JsonSerializer.Deserialize<Request>(line)!;
            var (success, value) = state.Answer(request.Operation, request.Argument);
            Log($"{request.Operation}({request.Argument}) -> {success} {value}");
            await writer.WriteLineAsync(JsonSerializer.Serialize(new Response(success, value)));
        }
        catch (IOException)
        {
        }
    }
}

static void Log(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");

record Request(string Operation, string? Argument);
record Response(bool Success, string? Value);
record ChatMessage(long Id, string SenderName, string Text, DateTimeOffset SentAt, bool FromOperator, bool IsSystem);

class ServiceState(string connectCode)
{
    public const string Operator = "Técnico";
    private readonly object _lock = new();
    private readonly List<ChatMessage> _chat = new();
    private readonly HashSet<string> _typing = new();
    private string _password = NewPassword();
    private string? _unattendedPassword;

    public string ConnectCode { get; } = connectCode;

    private static string NewPassword() => RandomNumberGenerator.GetString("abcdefghjkmnpqrstuvwxyz23456789", 6);

    public void AddChat(string sender, string text, bool fromOperator)
    {
        lock (_lock)
        {
            _chat.Add(new ChatMessage(_chat.Count + 1, sender, text, DateTimeOffset.Now, fromOperator, false));
            _typing.Remove(sender);
        }
    }

    public void SetTyping(string name, bool isTyping)
    {
        lock (_lock)
        {
            if (isTyping)
            {
                _typing.Add(name);
            }
            else
            {
                _typing.Remove(name);
            }
        }
    }

    public (bool Success, string? Value) Answer(string operation, string? argument)
    {
        lock (_lock)
        {
            switch (operation)
            {
                case "GetConnectCode":
                    return (true, ConnectCode);
                case "RotateSessionPassword":
                    _password = NewPassword();
                    return (true, _password);
                case "SetUnattendedPassword":
                    _unattendedPassword = string.IsNullOrEmpty(argument) ? null : argument;
                    Console.WriteLine(_unattendedPassword is null ? "unattended password cleared" : "unattended password saved");
                    return (true, null);
                case "IsConnected":
                    return (true, "true");
                case "GetActiveSessions":
                    return (true, "[]");
                case "EndSession":
                    return (false, "Sessão desconhecida.");
                case "GetChatState":
                    var afterId = long.TryParse(argument, out var id) ? id : 0;
                    return (true, JsonSerializer.Serialize(new
                    {
                        Messages = _chat.Where(m => m.Id > afterId),
                        Typing = _typing.Where(n => n != Environment.MachineName)
                    }));
                case "SendChat":
                    var sent = (argument ?? string.Empty).Split('|', 2);
                    AddChat(sent[0], sent.Length > 1 ? sent[1] : string.Empty, fromOperator: false);
                    return (true, null);
                case "SetTyping":
                    var typing = (argument ?? string.Empty).Split('|', 2);
                    if (typing.Length == 2 && typing[1] == "1")
                    {
                        _typing.Add(typing[0]);
                    }
                    else
                    {
                        _typing.Remove(typing[0]);
                    }
                    return (true, null);
                case "InstallUpdate":
                    return (false, "O serviço não instala atualizações aqui.");
                case "GetUpdateProgress":
                    return (true, JsonSerializer.Serialize(new { Fase = "ocioso", Porcento = 0, Terminou = false, Ok = false, Mensagem = "" }));
                default:
                    return (false, "Operação desconhecida: " + operation);
            }
        }
    }
}
