using System.Text.Json;
using Meltenex.Protocol;

namespace Meltenex.Tracker.Services;

public sealed record TrackerAccount(string UserId, string Nickname, DateTimeOffset CreatedAt);

/// <summary>
/// The community's accounts, keyed by network id and kept in accounts.json in the content root.
/// </summary>
public sealed class TrackerAccountRegistry
{
    private readonly Lock gate = new();
    private readonly string path;
    private readonly Dictionary<string, TrackerAccount> accounts = new(StringComparer.Ordinal);

    public TrackerAccountRegistry(IHostEnvironment environment)
    {
        path = Path.Combine(environment.ContentRootPath, "accounts.json");
        if (!File.Exists(path))
            return;

        foreach (TrackerAccount account in JsonSerializer.Deserialize<TrackerAccount[]>(File.ReadAllText(path)) ?? [])
            accounts[NetworkId(account.UserId)!] = account;
    }

    public int Count
    {
        get
        {
            lock (gate)
                return accounts.Count;
        }
    }

    /// <summary>
    /// The first nine characters of the trimmed id, as every proof of the protocol normalizes it, or
    /// null when they are no valid network id.
    /// </summary>
    public static string? NetworkId(string? userId)
    {
        string trimmed = userId?.Trim() ?? string.Empty;
        string networkId = trimmed.Length < 9 ? trimmed : trimmed[..9];
        return MeltenexId.IsValidNetworkId(networkId) ? networkId : null;
    }

    public bool Exists(string userId)
    {
        string? networkId = NetworkId(userId);
        lock (gate)
            return networkId is not null && accounts.ContainsKey(networkId);
    }

    public bool TryCreate(string userId, string nickname, out string? error)
    {
        string? networkId = NetworkId(userId);
        string safeNickname = MeltenexId.SanitizeNickname(nickname);
        error = networkId is null ? "The user id is not valid."
            : safeNickname.Length == 0 ? "The nickname is required."
            : null;
        if (error is not null)
            return false;

        lock (gate)
        {
            if (accounts.ContainsKey(networkId!))
            {
                error = "The user id is already registered.";
                return false;
            }

            accounts[networkId!] = new TrackerAccount(userId.Trim(), safeNickname, DateTimeOffset.UtcNow);
            // Written under the lock, so two creations never interleave their files.
            File.WriteAllText(path, JsonSerializer.Serialize(accounts.Values));
            return true;
        }
    }
}
