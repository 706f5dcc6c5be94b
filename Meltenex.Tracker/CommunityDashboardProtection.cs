/*
 * Middleware guards the site root, /Index and /api/status with HTTP Basic credentials and passes
 * every other path straight through. For a guarded path it reads the dashboard password from
 * configuration on each request. It then parses the Authorization header and splits the decoded
 * pair at its first colon. Both halves are checked through a hashed fixed-time comparison.
 * Accepted and rejected responses on guarded paths both carry no-store caching.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace Meltenex.Tracker;

/// <summary>
/// Requires HTTP Basic authentication for the community dashboard and the status endpoint.
/// Only the fixed dashboard account name is accepted, together with the configured password.
/// </summary>
public static class CommunityDashboardProtection
{
    private const string DashboardUserName = "admin";

    public static IApplicationBuilder UseCommunityDashboardProtection(this IApplicationBuilder app)
    {
        return app.Use(async (HttpContext context, RequestDelegate next) =>
        {
            if (!IsProtectedPath(context.Request.Path))
            {
                await next(context);
                return;
            }

            string? password = context.RequestServices
                .GetRequiredService<IConfiguration>()["MeltenexTracker:DashboardPassword"];
            // Without a configured password the guarded paths answer 404 instead of issuing a
            // challenge, so they cannot be reached at all.
            if (string.IsNullOrWhiteSpace(password))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            if (!CredentialsAccepted(context.Request.Headers.Authorization, password))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                // The challenge makes browsers prompt for credentials, and the charset parameter
                // asks them to send the pair as UTF-8, which matches the decoding below.
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"Meltenex7 Community\", charset=\"UTF-8\"";
                context.Response.Headers.CacheControl = "no-store";
                return;
            }

            context.Response.Headers.CacheControl = "no-store";
            await next(context);
        });
    }

    private static bool IsProtectedPath(PathString path)
    {
        // Trailing slashes are dropped before comparing. So "/" becomes empty and counts as the
        // root, and "/index/" matches "/Index" case-insensitively.
        string value = (path.Value ?? string.Empty).TrimEnd('/');
        return value.Length == 0
            || string.Equals(value, "/Index", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "/api/status", StringComparison.OrdinalIgnoreCase);
    }

    private static bool CredentialsAccepted(string? authorizationHeader, string expectedPassword)
    {
        if (!AuthenticationHeaderValue.TryParse(authorizationHeader, out var value) ||
            !string.Equals(value.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(value.Parameter))
            return false;

        try
        {
            string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(value.Parameter));
            // Only the first colon splits the pair, so "u:pa:ss" yields user "u" and password
            // "pa:ss". A pair with no colon is rejected.
            int separator = decoded.IndexOf(':');
            if (separator < 0)
                return false;

            string user = decoded[..separator];
            string password = decoded[(separator + 1)..];
            return FixedTimeEquals(user, DashboardUserName) && FixedTimeEquals(password, expectedPassword);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    internal static bool FixedTimeEquals(string supplied, string expected)
    {
        // Both sides are hashed to 32 bytes first, so the fixed-time comparison runs over equal
        // lengths whatever length was supplied.
        byte[] suppliedHash = SHA256.HashData(Encoding.UTF8.GetBytes(supplied));
        byte[] expectedHash = SHA256.HashData(Encoding.UTF8.GetBytes(expected));
        return CryptographicOperations.FixedTimeEquals(suppliedHash, expectedHash);
    }
}
