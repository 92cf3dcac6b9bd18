/*
 * Tests the guest token store, MmfChannel and SupabaseEdgeFunctionPoster in isolation. Each test
 * picks names no other run is likely to share: a clock-derived session id, a GUID channel name,
 * and a free loopback port.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using LiveAgent;
using Xunit;

namespace LiveAgent.Tests;

public class AgentPartsTests
{
    [Fact]
    public void GuestToken_IsKeptPerSessionAndMachine_AndGetMintsNone()
    {
        // The session id comes from the clock, so no token saved by an earlier run is likely to
        // exist for it, which the first Assert.Null relies on.
        var session = DateTime.UtcNow.Ticks + 1;
        Assert.Null(GuestTokenStore.Get(session, "machine-a"));

        var token = GuestTokenStore.GetOrCreate(session, "machine-a");
        Assert.Equal(token, GuestTokenStore.GetOrCreate(session, "machine-a"));
        Assert.Equal(token, GuestTokenStore.Get(session, "machine-a"));
        // A second machine on the same session gets its own token, and a neighbouring session
        // yields none even for machine-a.
        Assert.NotEqual(token, GuestTokenStore.GetOrCreate(session, "machine-b"));
        Assert.Null(GuestTokenStore.Get(session + 1, "machine-a"));
    }

    [Fact]
    public void MmfChannel_DeliversWithinOneProcess_AMessageSentBeforeListeningIncluded()
    {
        var name = "LiveAgentTest" + Guid.NewGuid().ToString("N");
        using var service = new MmfChannel(name);
        using var agent = new MmfChannel(name);
        var received = new BlockingCollection<string>();

        // This message is sent before anyone listens; the test expects it to be delivered once
        // listening starts, and ahead of the later one.
        Assert.True(service.SendMessage("{\"early\":1}"));
        agent.StartListening(received.Add);
        Assert.True(service.SendMessage("{\"late\":2}", 2000));

        // TryTake waits up to 5000 ms for each message, because the listener delivers on its own
        // thread.
        Assert.True(received.TryTake(out var first, 5000));
        Assert.True(received.TryTake(out var second, 5000));
        Assert.Equal(new[] { "{\"early\":1}", "{\"late\":2}" }, new[] { first, second });
    }

    [Fact]
    public async Task Poster_TellsARefusalFromAnUnreachableServer()
    {
        var port = FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://localhost:{port}/");
        server.Start();
        // The server answers one request with 401, and its body names whether the capture-event
        // path was hit. "bad key" in the assertion therefore proves both the path and that a
        // refusal's body comes back as the message, not flagged as a network error.
        var answered = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            context.Response.StatusCode = 401;
            using var writer = new StreamWriter(context.Response.OutputStream);
            await writer.WriteAsync(context.Request.Url!.AbsolutePath == "/functions/v1/capture-event" ? "bad key" : "wrong path");
        });

        using var poster = new SupabaseEdgeFunctionPoster($"http://localhost:{port}", "key");
        Assert.Equal((false, "bad key", false), await poster.PostAsync("{}"));
        await answered;

        // A fresh FreePort has nothing listening on it, so this post fails to connect and is
        // expected to be reported as a network error.
        using var offline = new SupabaseEdgeFunctionPoster($"http://localhost:{FreePort()}", "key");
        var (success, _, isNetworkError) = await offline.PostAsync("{}");
        Assert.False(success);
        Assert.True(isNetworkError);
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick an unused loopback port. The probe is stopped again so
    /// the caller can bind that port.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
