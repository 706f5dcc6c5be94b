using System.Text.Json;

namespace Meltenex.Tracker;

/// <summary>
/// Requires the configured access password in the JSON body of every POST under /api/. A blank
/// access password lets all requests through.
/// </summary>
public static class TrackerAccessProtection
{
    public static IApplicationBuilder UseMeltenexTrackerProtection(this IApplicationBuilder app)
    {
        return app.Use(async (HttpContext context, RequestDelegate next) =>
        {
            // Read per request, as the dashboard password is.
            string? password = context.RequestServices
                .GetRequiredService<IConfiguration>()["MeltenexTracker:AccessPassword"];
            if (string.IsNullOrWhiteSpace(password)
                || !HttpMethods.IsPost(context.Request.Method)
                || !context.Request.Path.StartsWithSegments("/api"))
            {
                await next(context);
                return;
            }

            // The body is buffered and rewound, so the endpoint still reads it after this check.
            context.Request.EnableBuffering();
            string? supplied = await ReadPasswordAsync(context.Request.Body, context.RequestAborted);
            context.Request.Body.Position = 0;
            if (supplied is null || !CommunityDashboardProtection.FixedTimeEquals(supplied, password))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            await next(context);
        });
    }

    private static async Task<string?> ReadPasswordAsync(Stream body, CancellationToken cancellationToken)
    {
        try
        {
            using JsonDocument document = await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            // Matched ignoring case, as the endpoints' JSON binding matches property names.
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                if (string.Equals(property.Name, "password", StringComparison.OrdinalIgnoreCase)
                    && property.Value.ValueKind == JsonValueKind.String)
                    return property.Value.GetString();
            }

            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
