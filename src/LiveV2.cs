using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveAgent;

/// <summary>
/// Our talk with LiveManager V2's <c>live-v2</c> edge function,
/// <c>POST {ProjectUrl}/functions/v1/live-v2/&lt;path&gt;</c>.
/// <para>
/// Every call carries the project's key both as <c>apikey</c> and as an
/// <c>Authorization: Bearer</c> header, and the body is always JSON, which is why
/// <see cref="RegisterAsync"/> builds its body with a serializer rather than string
/// concatenation.
/// </para>
/// </summary>
internal static class LiveV2
{
    public const string FunctionPath = "/functions/v1/live-v2";

    public const string SessionErrorPrefix = "[SSE] Access List: ";

    /// <summary>
    /// The version we report as <c>agent_version</c> — our own assembly version.
    /// </summary>
    public static string AgentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";

    /// <summary>
    /// Ask v2 to put us on the session's access list, presenting our guest token.
    /// Returns the <c>status</c> v2 reports on success.
    /// <para>
    /// 409 means we're already on the list and is not an error. A 400 "session is not
    /// using access list" is reported as <see cref="RegisterOutcome.NotAccessList"/>. Any
    /// other unsuccessful answer is a real refusal.
    /// </para>
    /// </summary>
    public static async Task<(RegisterOutcome Outcome, string Version, string Error)> RegisterAsync(
        HttpClient http, string projectUrl, string apiKey,
        long sessionId, int magic, string guestName, string idMachine, string token,
        CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new
        {
            session_id    = sessionId,
            magic_word    = magic,
            guest_name    = string.IsNullOrWhiteSpace(guestName) ? Environment.MachineName : guestName,
            id_machine    = idMachine,
            guest_token   = token,
            agent_version = AgentVersion,
        });

        using var request = new HttpRequestMessage(HttpMethod.Post, projectUrl + FunctionPath + "/register");
        request.Headers.Add("apikey", apiKey);
        request.Headers.Add("Authorization", "Bearer " + apiKey);
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        using var response = await http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);

        // Conflict is checked before IsSuccessStatusCode because 409 is not a success status but
        // still means we are registered.
        if (response.StatusCode == HttpStatusCode.Conflict) return (RegisterOutcome.AlreadyRegistered, "", ErrorText(text));
        // Only a 400 whose body contains this phrase maps to NotAccessList. Every other 400 falls
        // through to Failed.
        if (response.StatusCode == HttpStatusCode.BadRequest
            && text.Contains("not using access list", StringComparison.OrdinalIgnoreCase))
            return (RegisterOutcome.NotAccessList, "", ErrorText(text));
        if (!response.IsSuccessStatusCode) return (RegisterOutcome.Failed, "", $"{(int)response.StatusCode} {ErrorText(text)}");

        // A success body that isn't JSON makes Parse throw to the caller. A missing or null status
        // gives "".
        using var doc = JsonDocument.Parse(text);
        var status = doc.RootElement.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
        return (RegisterOutcome.Ok, status, "");
    }

    private static string ErrorText(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // If "error" is not a string, GetString throws, the catch swallows it, and the raw
            // body is returned.
            if (doc.RootElement.TryGetProperty("error", out var e)) return e.GetString() ?? json;
        }
        catch { }
        return json;
    }

    public enum RegisterOutcome { Ok, AlreadyRegistered, NotAccessList, Failed }

    /// <summary>
    /// Follow the session's live stream: a GET of <c>live-v2/subscribe</c> carrying the
    /// credential its security mode needs, read as server-sent events, so each <c>data:</c>
    /// line reaches <paramref name="onEvent"/> as it arrives. Returns when the stream ends
    /// (status OK, no error) or with the status and error text of a refusal.
    /// Cancelling drops the stream.
    /// </summary>
    public static async Task<(HttpStatusCode Status, string Error)> SubscribeAsync(
        HttpClient http, string projectUrl, string apiKey,
        long sessionId, string securityMode, string? extraCredential, string idMachine,
        Action<string> onEvent, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{projectUrl}{FunctionPath}/subscribe?session_id={sessionId}");
        request.Headers.Add("apikey", apiKey);
        request.Headers.Add("Authorization", "Bearer " + apiKey);
        AddCredentialHeaders(request.Headers, sessionId, securityMode, extraCredential, idMachine);

        // ResponseHeadersRead returns once headers arrive. Without it SendAsync would try to
        // buffer a stream body that never ends.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
            return (response.StatusCode, ErrorText(await response.Content.ReadAsStringAsync(ct)));

        // ReadLineAsync gets no token here, so cancelling disposes the response instead. That ends
        // the pending read and drops the stream.
        using var cancel = ct.Register(response.Dispose);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
            if (line.StartsWith("data:", StringComparison.Ordinal)) onEvent(line.Substring(5).Trim());
        return (response.StatusCode, "");
    }

    /// <summary>
    /// The credential headers a subscribe GET needs for this session's security mode. PIN
    /// and Password carry the credential. Access sessions carry the guest token we saved.
    /// </summary>
    public static void AddCredentialHeaders(
        HttpRequestHeaders headers, long sessionId, string securityMode, string? extraCredential, string idMachine)
    {
        if (securityMode.Equals("PIN", StringComparison.OrdinalIgnoreCase))
        {
            // Modes other than PIN, Password and Access List add no credential header.
            headers.Add("x-session-pin", extraCredential);
        }
        else if (securityMode.Equals("Password", StringComparison.OrdinalIgnoreCase))
        {
            headers.Add("x-session-password", extraCredential);
        }
        else if (IsAccessList(securityMode))
        {
            // Only send the header when we have a saved token.
            var guestToken = GuestTokenStore.Get(sessionId, idMachine);
            // No saved token means no header. Get never mints one, and an unreadable store also
            // counts as none.
            if (guestToken != null) headers.Add("x-guest-token", guestToken);
        }
    }

    /// <summary>
    /// Checks that a PIN/Password credential can be sent as a request header (printable
    /// ASCII only). Returns the problem, or null when the credential can be sent (always
    /// null for other modes).
    /// </summary>
    public static string? CredentialHeaderProblem(string securityMode, string? extraCredential)
    {
        var isPin      = securityMode.Equals("PIN", StringComparison.OrdinalIgnoreCase);
        var isPassword = securityMode.Equals("Password", StringComparison.OrdinalIgnoreCase);
        if (!(isPin || isPassword) || string.IsNullOrEmpty(extraCredential)) return null;

        // Header values must be printable ASCII, 0x20 to 0x7E. For example, "pässword" fails on
        // 'ä'.
        foreach (var c in extraCredential)
            if (c < 0x20 || c > 0x7E)
                return "This session's " + (isPin ? "PIN" : "password") +
                       " has characters Live can't send when subscribing (only English letters, digits and symbols can be sent)." +
                       " Ask the host for a session password in English characters.";
        return null;
    }

    public static bool IsAccessList(string securityMode) =>
        securityMode.Equals("Access List", StringComparison.OrdinalIgnoreCase);
}
