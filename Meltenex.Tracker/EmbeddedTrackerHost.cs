/*
 * Runs the tracker web application in-process on a slim builder and wires in configuration,
 * services, both protection middlewares and the endpoints. It then returns an invitation
 * describing how peers reach it. StartAsync may only be called while nothing is running, and it
 * stores the built application. StopAsync and DisposeAsync later stop and dispose that stored
 * application. The invitation record turns the URL, community name, password and host user id into
 * a prefixed, URL-safe Base64 JSON string, and it validates those fields again when parsing one
 * back.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Meltenex.Tracker.Services;

namespace Meltenex.Tracker;

public sealed record EmbeddedTrackerOptions(
    string HostUserId,
    string Nickname,
    string CommunityName,
    string? Password,
    string BindAddress,
    string AdvertisedAddress,
    int Port,
    string DataDirectory);

/// <summary>
/// Hosts the tracker web application inside a client process over plain HTTP.
/// </summary>
public sealed class EmbeddedTrackerHost : IAsyncDisposable
{
    /// <summary>
    /// This field is non-null exactly between a successful start and the next stop, and IsRunning
    /// reads it.
    /// </summary>
    private WebApplication? app;

    public bool IsRunning => app is not null;
    public string TrackerUrl { get; private set; } = string.Empty;
    public string Password { get; private set; } = string.Empty;
    public string CommunityName { get; private set; } = string.Empty;

    public async Task<HostedCommunityInvitation> StartAsync(EmbeddedTrackerOptions options, CancellationToken cancellationToken = default)
    {
        if (app is not null)
            throw new InvalidOperationException("The hosted community is already running.");

        Directory.CreateDirectory(options.DataDirectory);
        // The same password, whether given or generated, protects both tracker access and the
        // dashboard below.
        Password = string.IsNullOrWhiteSpace(options.Password) ? GeneratePassword() : options.Password;
        CommunityName = string.IsNullOrWhiteSpace(options.CommunityName)
            ? "Hosted by " + options.Nickname
            : options.CommunityName.Trim();

        string bindHost = options.BindAddress.Trim();
        string bindUrl = $"http://{bindHost}:{options.Port}";
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(EmbeddedTrackerHost).Assembly.FullName,
            ContentRootPath = options.DataDirectory
        });
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(bindUrl);
        // These in-memory values are added after the builder's default sources, so they take
        // precedence over any setting with the same key.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["MeltenexTracker:CommunityName"] = CommunityName,
            ["MeltenexTracker:CommunityDescription"] = "Meltenex7 client-hosted community",
            ["MeltenexTracker:AccessPassword"] = Password,
            ["MeltenexTracker:DashboardPassword"] = Password,
            ["MeltenexTracker:AdministratorId"] = options.HostUserId,
            ["MeltenexTracker:PeerTtlSeconds"] = "360"
        });

        builder.Services.AddMeltenexTrackerServices();

        WebApplication hostedApp = builder.Build();
        // Dashboard protection is registered first, so guarded paths are checked before the
        // tracker middleware and endpoints run.
        hostedApp.UseCommunityDashboardProtection();
        hostedApp.UseMeltenexTrackerProtection();
        hostedApp.MapMeltenexTrackerEndpoints();

        try
        {
            var accounts = hostedApp.Services.GetRequiredService<TrackerAccountRegistry>();
            // The host account is created only once; an existing account in the data directory is
            // kept. A refused one fails the start, since the community would have no host account.
            if (!accounts.Exists(options.HostUserId) &&
                !accounts.TryCreate(options.HostUserId, options.Nickname, out string? error))
                throw new ArgumentException(error, nameof(options));

            await hostedApp.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A refused, failed or cancelled start releases the built app and its services.
            await hostedApp.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        app = hostedApp;

        var server = hostedApp.Services.GetRequiredService<IServer>();
        // The port is read back from the server's first reported address, falling back to the
        // configured URL. This way a dynamically assigned port, for example when Port is 0, still
        // reaches the invitation. The advertised address then replaces the bound host.
        string boundUrl = server.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? bindUrl;
        int activePort = new Uri(boundUrl.Replace("0.0.0.0", "127.0.0.1", StringComparison.Ordinal)).Port;
        TrackerUrl = $"http://{options.AdvertisedAddress}:{activePort}";
        return new HostedCommunityInvitation(TrackerUrl, CommunityName, Password, options.HostUserId);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        WebApplication? hostedApp = app;
        // The field is cleared before awaiting, so a second or concurrent call finds null and
        // returns at once. Password and CommunityName keep their last values.
        app = null;
        if (hostedApp is null)
            return;

        await hostedApp.StopAsync(cancellationToken).ConfigureAwait(false);
        await hostedApp.DisposeAsync().ConfigureAwait(false);
        TrackerUrl = string.Empty;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    private static string GeneratePassword()
    {
        // Eighteen random bytes encode to exactly 24 Base64 characters with no padding, and the
        // replacements switch to the URL-safe alphabet.
        byte[] buffer = RandomNumberGenerator.GetBytes(18);
        return Convert.ToBase64String(buffer)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}

public sealed record HostedCommunityInvitation(
    string TrackerUrl,
    string CommunityName,
    string Password,
    string HostUserId)
{
    private const string Prefix = "M7INV1:";

    public string Encode()
    {
        // All four properties are serialized, password included. After trimming and the swaps,
        // only letters, digits, '-' and '_' follow the prefix.
        string json = System.Text.Json.JsonSerializer.Serialize(this);
        return Prefix + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public static bool TryParse(string? value, out HostedCommunityInvitation? invitation)
    {
        invitation = null;
        if (string.IsNullOrWhiteSpace(value) || !value.Trim().StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        try
        {
            string base64 = value.Trim().Substring(Prefix.Length).Replace('-', '+').Replace('_', '/');
            // Padding is restored to a multiple of four: a 22-character body gets two '=' signs,
            // and a 24-character body gets none.
            base64 = base64.PadRight(base64.Length + ((4 - base64.Length % 4) % 4), '=');
            var parsed = System.Text.Json.JsonSerializer.Deserialize<HostedCommunityInvitation>(
                System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
            // Only absolute http URLs with a non-blank name, password and host id are accepted,
            // and anything else leaves invitation null.
            if (parsed is null || !Uri.TryCreate(parsed.TrackerUrl, UriKind.Absolute, out Uri? uri) ||
                uri.Scheme != Uri.UriSchemeHttp || string.IsNullOrWhiteSpace(parsed.CommunityName) ||
                string.IsNullOrWhiteSpace(parsed.Password) || string.IsNullOrWhiteSpace(parsed.HostUserId))
                return false;

            invitation = parsed;
            return true;
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException)
        {
            return false;
        }
    }
}
