/*
 * Tests how LiveV2 builds its requests and reads the answers, using FixedAnswer instead of a
 * server. FixedAnswer replays one status and body and records the request, so each test checks
 * both what was sent (URL, headers, body) and how the answer became a result. Register is tested
 * per status code, the credential headers per security mode, and subscribe on both an event stream
 * and a refusal.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using LiveAgent;
using Xunit;

namespace LiveAgent.Tests;

/// <summary>Answers every request with one status and body, and keeps what was sent.</summary>
internal sealed class FixedAnswer(HttpStatusCode status, string body) : HttpMessageHandler
{
    /// <summary>
    /// Request and SentBody keep only the latest request, so each test uses a new FixedAnswer for
    /// each call it inspects.
    /// </summary>
    public HttpRequestMessage? Request;
    public string SentBody = "";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Request = request;
        if (request.Content != null) SentBody = await request.Content.ReadAsStringAsync();
        return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8) };
    }
}

public class LiveV2Tests
{
    /// <summary>
    /// Static, so every test in the class shares one clock-derived session id. The token store has
    /// no token for it until CredentialHeaders_FollowTheSecurityMode creates one.
    /// </summary>
    private static readonly long Session = DateTime.UtcNow.Ticks;

    /// <summary>
    /// A 400 answer is split by its error text: only "session is not using access list" gives
    /// NotAccessList. Any other 400, like the 403, gives Failed with the status code prefixed to
    /// the error, e.g. "400 bad body". A 409 gives AlreadyRegistered with the bare error, and only
    /// the 200 row has a Version, taken from its status field.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, """{"status":"registered"}""", nameof(LiveV2.RegisterOutcome.Ok), "registered", "")]
    [InlineData(HttpStatusCode.Conflict, """{"error":"already on the list"}""", nameof(LiveV2.RegisterOutcome.AlreadyRegistered), "", "already on the list")]
    [InlineData(HttpStatusCode.BadRequest, """{"error":"session is not using access list"}""", nameof(LiveV2.RegisterOutcome.NotAccessList), "", "session is not using access list")]
    [InlineData(HttpStatusCode.BadRequest, """{"error":"bad body"}""", nameof(LiveV2.RegisterOutcome.Failed), "", "400 bad body")]
    [InlineData(HttpStatusCode.Forbidden, """{"error":"wrong magic word"}""", nameof(LiveV2.RegisterOutcome.Failed), "", "403 wrong magic word")]
    public async Task Register_ReportsEachOutcome(HttpStatusCode status, string body, string outcome, string version, string error)
    {
        var server = new FixedAnswer(status, body);
        var result = await LiveV2.RegisterAsync(new HttpClient(server), "http://live.test", "key",
            Session, 77, "", "machine", "token", CancellationToken.None);

        Assert.Equal((outcome, version, error), (result.Outcome.ToString(), result.Version, result.Error));
        Assert.Equal("http://live.test/functions/v1/live-v2/register", server.Request!.RequestUri!.ToString());
        Assert.Equal("Bearer key", server.Request.Headers.GetValues("Authorization").Single());
        // The guest name passed in is empty, and the body is expected to carry the machine's name
        // in its place.
        Assert.Contains($"\"guest_name\":\"{Environment.MachineName}\"", server.SentBody);
    }

    [Fact]
    public void CredentialHeaders_FollowTheSecurityMode()
    {
        static System.Net.Http.Headers.HttpRequestHeaders Headers(string mode, string? credential)
        {
            var request = new HttpRequestMessage();
            LiveV2.AddCredentialHeaders(request.Headers, Session, mode, credential, "machine");
            return request.Headers;
        }

        // Open mode sends no header even when a credential is given.
        Assert.Empty(Headers("Open", "1234"));
        Assert.Equal("1234", Headers("PIN", "1234").GetValues("x-session-pin").Single());
        Assert.Equal("secret", Headers("Password", "secret").GetValues("x-session-password").Single());
        // Access List mode ignores the credential and takes the token from GuestTokenStore, so no
        // header is sent until a token exists for the session.
        Assert.Empty(Headers("Access List", null));   // no guest token saved yet
        var token = GuestTokenStore.GetOrCreate(Session, "machine");
        Assert.Equal(token, Headers("Access List", null).GetValues("x-guest-token").Single());

        Assert.Null(LiveV2.CredentialHeaderProblem("PIN", "1234"));
        // A non-ASCII character in a PIN is reported as a problem naming the PIN, while Open mode
        // accepts any credential.
        Assert.Contains("PIN", LiveV2.CredentialHeaderProblem("PIN", "12\u00e934"));
        Assert.Null(LiveV2.CredentialHeaderProblem("Open", "\u00e9"));
    }

    [Fact]
    public async Task Subscribe_HandsOnEachEvent_AndGivesARefusalsError()
    {
        var events = new List<string>();
        // Two data lines with a comment line between them: only the data payloads, without their
        // prefix, are expected to reach the callback. The stream ends with the body, giving OK and
        // an empty error.
        var stream = new FixedAnswer(HttpStatusCode.OK, "data: {\"a\":1}\n\n: comment\ndata: {\"b\":2}\n\n");
        var result = await LiveV2.SubscribeAsync(new HttpClient(stream), "http://live.test", "key",
            Session, "PIN", "1234", "machine", events.Add, CancellationToken.None);

        Assert.Equal((HttpStatusCode.OK, ""), result);
        Assert.Equal(new[] { "{\"a\":1}", "{\"b\":2}" }, events);
        Assert.Equal($"http://live.test/functions/v1/live-v2/subscribe?session_id={Session}", stream.Request!.RequestUri!.ToString());
        Assert.Equal("1234", stream.Request.Headers.GetValues("x-session-pin").Single());

        // On a refusal the JSON error field is returned alone, with the status given separately,
        // unlike Register's Failed text. Access List mode is called here with a null credential.
        var refusal = new FixedAnswer(HttpStatusCode.Forbidden, """{"error":"guest token is not on the access list"}""");
        Assert.Equal((HttpStatusCode.Forbidden, "guest token is not on the access list"),
            await LiveV2.SubscribeAsync(new HttpClient(refusal), "http://live.test", "key",
                Session, "Access List", null, "machine", events.Add, CancellationToken.None));
    }
}
