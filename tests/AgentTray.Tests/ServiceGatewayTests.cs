using Remotely.Agent.Services;
using Remotely.Agent.Tray;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Xunit;

namespace AgentTray.Tests;

public class ServiceGatewayTests
{
    private static NamedPipeServerStream Listen() => new("zalrenia_tray", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);

    /// <summary>
    /// Answers requests on the service's pipe from a table, recording what it was asked; a probe
    /// (a connection that sends nothing) counts as one of the connections. As a service does, the
    /// next instance listens before the answered one closes: under Mono a call that reaches a
    /// closing instance is lost.
    /// </summary>
    internal static Task Serve(List<string> asked, Func<TrayIpcRequest, TrayIpcResponse> answer, int requests) => Task.Factory.StartNew(() =>
    {
        var next = Listen();
        for (var i = 0; i < requests; i++)
        {
            using var pipe = next;
            pipe.WaitForConnection();
            next = Listen();
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
            if (reader.ReadLine() is not { } line)
            {
                continue;
            }
            var request = JsonSerializer.Deserialize<TrayIpcRequest>(line)!;
            asked.Add(request.Operation + ":" + request.Argument);
            writer.WriteLine(JsonSerializer.Serialize(answer(request)));
        }
        next.Dispose();
    }, TaskCreationOptions.LongRunning);

    [Fact]
    public async Task CallsGoOverThePipeAndABlankCodeFallsBackToThePublishedOne()
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "ConnectCode.txt"), "555666777\n");
        var asked = new List<string>();
        var server = Serve(asked, r => r.Operation switch
        {
            "GetConnectCode" => new TrayIpcResponse { Success = true, Value = "" },
            "EndSession" => new TrayIpcResponse { Success = false },
            "InstallUpdate" => new TrayIpcResponse { Success = false, Value = "Recusado." },
            _ => new TrayIpcResponse { Success = true }
        }, 4);
        var gateway = new ServiceAgentGateway();

        Assert.Equal("555666777", await gateway.GetConnectCode());
        await gateway.SendChat("PC", "Olá | tudo bem");
        Assert.False(await gateway.EndSession("desconhecida"));
        Assert.Equal((false, "Recusado.", true), await gateway.InstalarAtualizacao());
        await server;

        Assert.Equal(new[] { "GetConnectCode:", "SendChat:PC|Olá | tudo bem", "EndSession:desconhecida", "InstallUpdate:" }, asked);
        File.Delete(Path.Combine(AppContext.BaseDirectory, "ConnectCode.txt"));
    }
}
