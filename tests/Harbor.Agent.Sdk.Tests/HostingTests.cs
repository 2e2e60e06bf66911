using System.Net;
using Harbor.StandIn;

namespace Harbor.Agent.Sdk.Tests;

/// <summary>Job 1: hosting an agent through <see cref="HarborAgent"/>.</summary>
public class HostingTests
{
    /// <summary>
    /// Captures conn.HarborInstanceId on the first context lifecycle notification, because that
    /// value is only reachable through a live connection.
    /// </summary>
    private sealed class InstanceAgent : WorkAgent
    {
        public readonly TaskCompletionSource<string> InstanceId = new();
        public override Task OnContextLifecycleAsync(AgentConnection conn, ContextLifecycle e, CancellationToken ct)
        {
            // TrySetResult keeps any later notification from throwing once the result is already
            // set.
            InstanceId.TrySetResult(conn.HarborInstanceId);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task Hello_Ping_AndInstanceId()
    {
        var router = new InstanceAgent();
        // The tool must be registered before the manifest is built, because ManifestTools reads
        // the router's registrations; the handler itself just returns null.
        router.Register(new ProvidedTool { ToolName = "reverse" }, _ => Task.FromResult<object?>(null));
        var manifest = new Manifest { Id = "echo", DisplayName = "Echo", ProvidedTools = router.ManifestTools().ToList() };
        await using var h = await AgentHarness.StartAsync(router, manifest, token: "s3cret");

        Assert.Equal(SdkBuild.Version, h.Harbor.Manifest.GetProperty("sdkVersion").GetString());
        Assert.Equal("reverse", h.Harbor.Manifest.GetProperty("providedTools")[0].GetProperty("toolName").GetString());

        // The pong must echo the request's trace id "t-1".
        var pong = await h.Harbor.RequestAsync(FrameTypes.Ping, null, traceId: "t-1");
        Assert.Equal((FrameTypes.Pong, "t-1"), (pong.Type, pong.TraceId));

        var answer = await h.Harbor.SendAsync(FrameTypes.NotifyContextLifecycle,
            new { contextId = "c", @event = "participant.joined", isSelf = false });
        Assert.True(answer.GetProperty("ok").GetBoolean());
        Assert.Equal("standin", await router.InstanceId.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task RefusesWrongPath_WrongToken_AndPlainHttp()
    {
        // With connect: false the endpoint listens but has no peer, leaving it free for the raw
        // HTTP probes below.
        await using var h = await AgentHarness.StartAsync(token: "s3cret", connect: false);
        var http = $"http://localhost:{h.Url.Port}";
        using var client = new HttpClient();
        // The checks run from outer to inner: an unknown path gives 404, a wrong bearer token
        // gives 401, and the right token without a WebSocket upgrade gives 426.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(http + "/other")).StatusCode);
        var wrong = new HttpRequestMessage(HttpMethod.Get, http + "/agent");
        wrong.Headers.Add("Authorization", "Bearer nope");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(wrong)).StatusCode);
        var plain = new HttpRequestMessage(HttpMethod.Get, http + "/agent");
        plain.Headers.Add("Authorization", "Bearer s3cret");
        Assert.Equal(HttpStatusCode.UpgradeRequired, (await client.SendAsync(plain)).StatusCode);
        // A real connection attempt with the wrong token must also fail.
        await Assert.ThrowsAnyAsync<Exception>(() => HarborStandIn.ConnectAsync(h.Url, "nope"));
    }
}
