/*
 * Starts the standalone tracker site with Razor Pages plus the tracker services, and adds an error
 * page, HSTS and HTTPS redirection outside development.
 */
namespace Meltenex.Tracker;

public class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Add Meltenex7 tracker services to the container.
        builder.Services.AddRazorPages();
        builder.Services.AddMeltenexTrackerServices();

        var app = builder.Build();

        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/Error");
            app.UseHsts();
            app.UseHttpsRedirection();
        }

        app.UseRouting();
        // Both protection middlewares run after routing and before authorization and endpoints, in
        // the same order as in the embedded host.
        app.UseCommunityDashboardProtection();
        app.UseMeltenexTrackerProtection();

        app.UseAuthorization();

        app.MapMeltenexTrackerEndpoints();
        app.MapStaticAssets();
        app.MapRazorPages()
           .WithStaticAssets();

        app.Run();
    }
}
