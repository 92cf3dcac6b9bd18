using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace LiveAgent;

/// <summary>
/// Posts JSON data to a Supabase Edge Function.
/// </summary>
public class SupabaseEdgeFunctionPoster : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly string _functionUrl;
    private readonly string _apiKey;

    public SupabaseEdgeFunctionPoster(string projectUrl, string apiKey, string functionName = "capture-event")
    {
        _apiKey = apiKey;
        // projectUrl must have no trailing slash. With the default name the URL becomes
        // "{projectUrl}/functions/v1/capture-event".
        _functionUrl = projectUrl + "/functions/v1/" + functionName;
        _httpClient = new HttpClient();
        // A 30 s timeout surfaces as TaskCanceledException with an inner TimeoutException, which
        // IsNetworkError counts as a network error.
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Posts a JSON payload to the Supabase Edge Function.
    /// </summary>
    /// <returns>
    /// A tuple containing:
    /// <list type="bullet">
    /// <item><description>Success - True if the request was successful.</description></item>
    /// <item><description>Message - Success response body or error message.</description></item>
    /// <item><description>IsNetworkError - True if the error was network connectivity related (e.g. offline).</description></item>
    /// </list>
    /// </returns>
    public async Task<(bool Success, string Message, bool IsNetworkError)> PostAsync(string jsonPayload)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _functionUrl);
            request.Headers.Add("apikey", _apiKey);
            request.Headers.Add("Authorization", "Bearer " + _apiKey);
            request.Content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            var responseContent = await response.Content.ReadAsStringAsync();

            // A non-success status is not an exception. It returns false with the response body as
            // the message and IsNetworkError false.
            return (response.IsSuccessStatusCode, responseContent, false);
        }
        catch (Exception ex)
        {
            // Every exception is caught here, so PostAsync never throws.
            return (false, ex.Message, IsNetworkError(ex));
        }
    }

    private static bool IsNetworkError(Exception ex)
    {
        // HttpRequestException is common for DNS or connection failures.
        if (ex is HttpRequestException httpEx)
        {
            // Check the inner exception for a SocketException
            if (httpEx.InnerException is System.Net.Sockets.SocketException) return true;
            if (httpEx.Message.Contains("No such host")) return true;
            if (httpEx.Message.Contains("network", StringComparison.OrdinalIgnoreCase)) return true;
            return true; // Assume any HttpRequestException is connectivity related
        }

        // TaskCanceledException could be a network timeout if it wasn't caused by cancellation
        if (ex is TaskCanceledException && ex.InnerException is TimeoutException) return true;

        // General socket errors
        if (ex is System.Net.Sockets.SocketException) return true;

        // Any other exception type is reported as not network-related.
        return false;
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
