using System.Configuration;
using System.Net;
using System.Net.Http;
using Microsoft.Win32;

namespace LiveAgent;

/// <summary>
/// The agent's main window. Join takes the guest into a live session (onto its access
/// list first when the session keeps one) and follows the session's live stream. The
/// session-0 service hands its capture events to this window over <see cref="MmfChannel"/>,
/// and the window posts them to the <c>capture-event</c> edge function.
/// </summary>
public partial class frmAgent : Form
{
    private readonly string _projectUrl = ConfigurationManager.AppSettings["ProjectUrl"] ?? "";
    private readonly string _apiKey = ConfigurationManager.AppSettings["ApiKey"] ?? "";
    private readonly HttpClient _http = new();
    private readonly CancellationTokenSource _closing = new();
    private SupabaseEdgeFunctionPoster? _poster;
    private MmfChannel? _channel;

    public frmAgent()
    {
        InitializeComponent();
        cmbSecurityMode.SelectedIndex = 0;
    }

    /// <summary>Starts relaying the service's capture events; without the channel the
    /// window still joins sessions, so a failure is only logged.</summary>
    private void frmAgent_Load(object? sender, EventArgs e)
    {
        _poster = new SupabaseEdgeFunctionPoster(_projectUrl, _apiKey);
        try
        {
            _channel = new MmfChannel(@"Global\LiveAgent");
            // The listener calls back on its own thread; the window is only touched on the UI thread.
            _channel.StartListening(json => BeginInvoke(new Action(() => PostCaptureEvent(json))));
            Log("Listening for the service's capture events.");
        }
        catch (Exception ex)
        {
            Log($"Couldn't open the service channel: {ex.Message}");
        }
    }

    private async void PostCaptureEvent(string json)
    {
        var (success, message, isNetworkError) = await _poster!.PostAsync(json);
        Log(success ? $"Capture event posted: {message}"
            : isNetworkError ? $"Capture event not posted, offline: {message}"
            : $"Capture event refused: {message}");
    }

    private async void btnJoin_Click(object? sender, EventArgs e)
    {
        if (!long.TryParse(txtSessionId.Text, out var sessionId) || !int.TryParse(txtMagicWord.Text, out var magic))
        {
            Log("The session id and the magic word must be numbers.");
            return;
        }
        var mode = cmbSecurityMode.Text;
        var credential = txtCredential.Text;
        var problem = LiveV2.CredentialHeaderProblem(mode, credential);
        if (problem != null)
        {
            Log(problem);
            return;
        }
        var idMachine = MachineId();
        if (idMachine == null)
        {
            Log(@"This machine has no id (MachineGuid under HKLM\SOFTWARE\Microsoft\Cryptography).");
            return;
        }

        try
        {
            if (LiveV2.IsAccessList(mode) && !await RegisterAsync(sessionId, magic, idMachine)) return;

            Log($"Subscribing to session {sessionId}...");
            var (status, error) = await LiveV2.SubscribeAsync(_http, _projectUrl, _apiKey,
                sessionId, mode, credential, idMachine, data => Log($"Event: {data}"), _closing.Token);
            if (status != HttpStatusCode.OK)
                Log(LiveV2.IsAccessList(mode) ? LiveV2.SessionErrorPrefix + error : $"Subscribe refused: {(int)status} {error}");
            else if (!_closing.IsCancellationRequested)
                Log("The live stream ended.");
        }
        catch (Exception ex)
        {
            // Closing the window drops the stream; that is no failure to report.
            if (!_closing.IsCancellationRequested) Log($"Join failed: {ex.Message}");
        }
    }

    /// <summary>Puts the guest on the session's access list by its guest token; false
    /// when Join must stop.</summary>
    private async Task<bool> RegisterAsync(long sessionId, int magic, string idMachine)
    {
        string token;
        try
        {
            token = GuestTokenStore.GetOrCreate(sessionId, idMachine);
        }
        catch (GuestTokenException ex)
        {
            Log(ex.Message);
            return false;
        }

        var (outcome, status, error) = await LiveV2.RegisterAsync(_http, _projectUrl, _apiKey,
            sessionId, magic, txtGuestName.Text, idMachine, token, _closing.Token);
        switch (outcome)
        {
            case LiveV2.RegisterOutcome.Ok:
                Log($"Registered on the access list: {status}");
                return true;
            case LiveV2.RegisterOutcome.AlreadyRegistered:
                Log("Already on the access list.");
                return true;
            case LiveV2.RegisterOutcome.NotAccessList:
                Log($"The session doesn't use an access list: {error}");
                return false;
            default:
                Log($"Registration refused: {error}");
                return false;
        }
    }

    /// <summary>Windows' MachineGuid, read through the 64-bit view so a 32-bit agent and
    /// the service name the machine alike; null where there is none.</summary>
    private static string? MachineId()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string;
    }

    private void Log(string message)
    {
        lstLog.Items.Add($"{DateTime.Now:HH:mm:ss} {message}");
        lstLog.TopIndex = lstLog.Items.Count - 1;
    }

    private void frmAgent_FormClosed(object? sender, FormClosedEventArgs e)
    {
        _closing.Cancel();
        _channel?.Dispose();
        _poster?.Dispose();
        _http.Dispose();
    }
}
