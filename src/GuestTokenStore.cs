using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LiveAgent;

/// <summary>We couldn't read or write the guest identity token we keep for you.</summary>
internal sealed class GuestTokenException : Exception
{
    public GuestTokenException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// The guest identity token, one per session and per machine id. The host can put a
/// guest on the access list by this token instead of by hostname, so renaming the
/// machine doesn't lose your place.
/// <para>
/// It's saved to <c>ProgramData\AlteNor\LiveAgent\GuestTokens.dat</c>, because an All
/// Users install can't use per-user storage — the same reason
/// <see cref="LaunchTracker"/> writes there. The file is encrypted for the machine, so
/// every Windows account on it shares the same tokens.
/// </para>
/// </summary>
internal static class GuestTokenStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlteNor", "LiveAgent", "GuestTokens.dat");
    /// <summary>
    /// These bytes must stay unchanged. A file protected with other entropy no longer unprotects,
    /// and Read then throws.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AlteNor.Live guest tokens");
    private static readonly object _lock = new();

    /// <summary>
    /// Session 42 and machine id "PC-01" give the key "42:PC-01".
    /// </summary>
    private static string Key(long sessionId, string idMachine) => $"{sessionId}:{idMachine}";

    /// <summary>
    /// The guest token for this session, minting a new one if we don't have one yet. Throws
    /// <see cref="GuestTokenException"/> if we couldn't keep it.
    /// </summary>
    public static string GetOrCreate(long sessionId, string idMachine)
    {
        // Holding the lock across read, add and write keeps two callers in this process from each
        // writing a file that lacks the other's key.
        lock (_lock)
        {
            var key = Key(sessionId, idMachine);
            var all = Read();
            if (all.TryGetValue(key, out var existing)) return existing;

            var token = NewToken();
            all[key] = token;
            Write(all);

            // Read it back: a token that doesn't read back the same would never match
            // the access list.
            if (!Read().TryGetValue(key, out var readBack) || readBack != token)
                throw new GuestTokenException(
                    $@"The guest token saved to {StorePath} didn't read back the same.");
            return token;
        }
    }

    /// <summary>The token we already have for this session, or null — none is minted here.</summary>
    public static string? Get(long sessionId, string idMachine)
    {
        lock (_lock)
        {
            // An unreadable store yields null, the same as having no token, instead of throwing.
            try { return Read().TryGetValue(Key(sessionId, idMachine), out var token) ? token : null; }
            catch (GuestTokenException) { return null; }
        }
    }

    /// <summary>
    /// Base64url (no padding) of 32 random bytes.
    /// </summary>
    private static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
               .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static Dictionary<string, string> Read()
    {
        // A missing file is an empty store, so the first GetOrCreate mints the first token.
        if (!File.Exists(StorePath)) return new Dictionary<string, string>();
        try
        {
            var plain = ProtectedData.Unprotect(
                File.ReadAllBytes(StorePath), Entropy, DataProtectionScope.LocalMachine);
            // A JSON "null" body deserializes to null and is treated as empty.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(plain)
                   ?? new Dictionary<string, string>();
        }
        catch (Exception ex)
        {
            // Keep the file so nothing is lost, but don't fall back to a second save
            // location — two files for one identity silently mismatches the access list.
            throw new GuestTokenException(
                $@"Couldn't read the guest token file {StorePath}: {ex.Message}", ex);
        }
    }

    private static void Write(Dictionary<string, string> all)
    {
        try
        {
            var dir = Path.GetDirectoryName(StorePath)!;
            Directory.CreateDirectory(dir);
            LaunchTracker.EnsureCommonAccess(dir);    // the store is shared, not per-user
            var plain = JsonSerializer.SerializeToUtf8Bytes(all);
            var encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
            // Write-then-move, so a crash mid-write can't leave a half file behind.
            var tmp = StorePath + ".tmp";
            File.WriteAllBytes(tmp, encrypted);
            File.Move(tmp, StorePath, overwrite: true);
        }
        catch (Exception ex)
        {
            throw new GuestTokenException(
                $@"Couldn't save the guest token to {StorePath}: {ex.Message}", ex);
        }
        // Called outside the try: sharing is best-effort and swallows its own errors, so the save
        // still counts.
        ShareWithAllUsers(StorePath);
    }

    /// <summary>
    /// Users may read and write it: it's one identity store shared by every Windows account
    /// on the machine. LaunchTracker does the same for its folder.
    /// </summary>
    private static void ShareWithAllUsers(string path)
    {
        try
        {
            var file = new FileInfo(path);
            var acl = file.GetAccessControl();
            var users = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
            acl.AddAccessRule(new FileSystemAccessRule(
                users, FileSystemRights.Modify, AccessControlType.Allow));
            file.SetAccessControl(acl);
        }
        catch { }   // best-effort
    }
}
