/*
 * Tests of the tracker host. Invitation codes are encoded and parsed in memory, and an embedded
 * tracker is started and stopped on a live local address. The rest run against TestTracker
 * instances, each with its own temporary content root and settings. They cover account creation
 * and validation, the access password on POST routes, the dashboard password on the status page
 * and API, and the release endpoint. State outlives a tracker only through its content root, which
 * one test reuses across a restart.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Meltenex.Tracker;

namespace Meltenex.Tests;

public class TrackerTests
{
    /// <summary>
    /// Given only to the tracker that enables the dashboard.
    /// </summary>
    private const string Dashboard = "dash-pw";

    [Fact]
    public void InvitationsParseBackOnlyWhenWhole()
    {
        var invitation = new HostedCommunityInvitation("http://127.0.0.1:5080", "Friends", "pw", TestTracker.Alice);
        string code = invitation.Encode();

        // Surrounding spaces are trimmed before parsing.
        Assert.True(HostedCommunityInvitation.TryParse(" " + code + " ", out var parsed));
        Assert.Equal(invitation, parsed);
        // Dropping the first character or appending "!" makes the code fail, so only a whole code
        // parses.
        Assert.False(HostedCommunityInvitation.TryParse(code[1..], out _));
        Assert.False(HostedCommunityInvitation.TryParse(code + "!", out _));
        // A code whose tracker URL uses https is refused.
        Assert.False(HostedCommunityInvitation.TryParse((invitation with { TrackerUrl = "https://127.0.0.1" }).Encode(), out _));
        // A blank password is refused, and the out value is reset to null though it held an
        // invitation before.
        Assert.False(HostedCommunityInvitation.TryParse((invitation with { Password = " " }).Encode(), out parsed));
        Assert.Null(parsed);
    }

    [Fact]
    public async Task EmbeddedHostServesAWorkingTrackerUntilStopped()
    {
        await using var host = new EmbeddedTrackerHost();
        var options = new EmbeddedTrackerOptions(TestTracker.Alice, "Alice", " ", null, "127.0.0.1", "127.0.0.1", 0,
            Directory.CreateTempSubdirectory().FullName);
        HostedCommunityInvitation invitation = await host.StartAsync(options);

        Assert.True(HostedCommunityInvitation.TryParse(invitation.Encode(), out var parsed));
        // The invitation carries the host's own URL and password and the name "Hosted by Alice".
        Assert.Equal(new HostedCommunityInvitation(host.TrackerUrl, "Hosted by Alice", host.Password, TestTracker.Alice), parsed);
        // Starting a running host again throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.StartAsync(options));

        using var client = new HttpClient { BaseAddress = new Uri(invitation.TrackerUrl) };
        // The admin Basic credentials use the invitation password, so one password serves both the
        // community and its status API.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + invitation.Password)));
        var status = await client.GetFromJsonAsync<TrackerStatusResponse>("/api/status");
        Assert.Equal(new TrackerStatusResponse("Hosted by Alice", "Meltenex7 client-hosted community", TestTracker.Alice, "0.0.0.1", 1, 0), status);
        // The host's own network id is registered as soon as it starts.
        var known = await client.PostAsJsonAsync("/api/accounts/validate", new TrackerAccountRequest("AB0500203", "", invitation.Password));
        Assert.True((await known.Content.ReadFromJsonAsync<TrackerAccountValidationResponse>())!.Registered);

        await host.StopAsync();
        Assert.False(host.IsRunning);
        // After StopAsync nothing answers at the address, so the request fails to connect instead
        // of getting an HTTP status.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("/api/status"));
    }

    [Fact]
    public async Task AccountsAreCreatedValidatedAndKeptAcrossARestart()
    {
        using var tracker = new TestTracker();
        // The leading space is trimmed from the id, and "Al ice!" is cleaned to "Alice".
        var created = await tracker.Post<TrackerAccountResponse>("/api/accounts", new TrackerAccountRequest(" " + TestTracker.Alice, "Al ice!", TestTracker.Password));
        Assert.Equal(new TrackerAccountResponse(true, TestTracker.Alice, "Alice", null), created);

        // A second tracker on the same content root. The access password is passed explicitly
        // because this constructor adds no defaults.
        using var restarted = new TestTracker(tracker.ContentRoot, ("AccessPassword", TestTracker.Password));
        // Looking up only the network id finds Alice after the restart, so the account was stored
        // under the content root.
        var known = await restarted.Post<TrackerAccountValidationResponse>("/api/accounts/validate", new TrackerAccountRequest("AB0500203", "", TestTracker.Password));
        Assert.True(known.Registered);
    }

    [Fact]
    public async Task AccountCreationRefusesBadIdsNicknamesAndTakenIds()
    {
        using var tracker = new TestTracker();
        await tracker.Post<TrackerAccountResponse>("/api/accounts", new TrackerAccountRequest(TestTracker.Alice, "Alice", TestTracker.Password));

        // Four refusals: Alice's network part reused with another nickname, a bad checksum, an id
        // too short for a network part, and a nickname with nothing left after cleaning.
        foreach (var (userId, nickname) in new[] { ("AB0500203-again", "Other"), ("AB0600203-alice", "Alice"), ("short", "Alice"), (TestTracker.Bob, "!!") })
        {
            // Post<T> calls EnsureSuccessStatusCode, so refusals arrive with a success status,
            // Accepted false and an Error.
            var refused = await tracker.Post<TrackerAccountResponse>("/api/accounts", new TrackerAccountRequest(userId, nickname, TestTracker.Password));
            Assert.False(refused.Accepted);
            Assert.NotNull(refused.Error);
        }

        var unknown = await tracker.Post<TrackerAccountValidationResponse>("/api/accounts/validate", new TrackerAccountRequest(TestTracker.Bob, "", TestTracker.Password));
        Assert.False(unknown.Registered);
        // Validation answers an invalid id with 400, while creation refuses inside a success
        // response.
        var invalid = await tracker.Post("/api/accounts/validate", new TrackerAccountRequest("AB0600203", "", TestTracker.Password));
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
    }

    [Fact]
    public async Task AccessPasswordGuardsPostsOnly()
    {
        using var tracker = new TestTracker(("ClientRelease:Version", "1.2.3"));
        // An empty object, non-JSON text, a wrong password and a number in place of the password
        // each get 401.
        foreach (string body in new[] { "{}", "not json", """{"userId":"AB0500203-alice","password":"wrong"}""", """{"password":5}""" })
        {
            var refused = await tracker.CreateClient().PostAsync("/api/accounts", new StringContent(body, Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        }

        // The name is matched ignoring case, and the endpoint still reads the whole body.
        var accepted = await tracker.CreateClient().PostAsync("/api/accounts", new StringContent(
            """{"userId":"AB0500203-alice","nickname":"Alice","PASSWORD":"access-pw"}""", Encoding.UTF8, "application/json"));
        Assert.True((await accepted.Content.ReadFromJsonAsync<TrackerAccountResponse>())!.Accepted);
        // GET /api/release answers without any password.
        Assert.Equal(HttpStatusCode.OK, (await tracker.CreateClient().GetAsync("/api/release")).StatusCode);

        // A blank access password lets any password through.
        using var open = new TestTracker(("AccessPassword", " "));
        var anyone = await open.Post<TrackerAccountResponse>("/api/accounts", new TrackerAccountRequest(TestTracker.Alice, "Alice", "whatever"));
        Assert.True(anyone.Accepted);
    }

    [Fact]
    public async Task StatusAndDashboardNeedTheDashboardPassword()
    {
        using var tracker = new TestTracker(("DashboardPassword", Dashboard), ("CommunityName", "Friends"), ("CommunityDescription", "About"), ("AdministratorId", TestTracker.Alice));
        await tracker.Post<TrackerAccountResponse>("/api/accounts", new TrackerAccountRequest(TestTracker.Alice, "Alice", TestTracker.Password));

        // Each of the three routes answers 401 both with no credentials and with a wrong dashboard
        // password.
        foreach (string route in new[] { "/", "/Index", "/api/status" })
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await tracker.CreateClient().GetAsync(route)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await tracker.GetAsAdmin(route, "wrong")).StatusCode);
        }

        var status = await (await tracker.GetAsAdmin("/api/status", Dashboard)).Content.ReadFromJsonAsync<TrackerStatusResponse>();
        // The status echoes the configured community name, description and administrator.
        Assert.Equal(new TrackerStatusResponse("Friends", "About", TestTracker.Alice, "0.0.0.1", 1, 0), status);
        string page = await (await tracker.GetAsAdmin("/", Dashboard)).Content.ReadAsStringAsync();
        Assert.Contains("<h1>Friends</h1>", page, StringComparison.Ordinal);
        Assert.Contains(TestTracker.Alice, page, StringComparison.Ordinal);

        // With no DashboardPassword setting, the dashboard root answers 404.
        using var closed = new TestTracker();
        Assert.Equal(HttpStatusCode.NotFound, (await closed.GetAsAdmin("/", "")).StatusCode);
    }

    [Fact]
    public async Task ReleaseIsServedOnlyOnceConfigured()
    {
        using var unreleased = new TestTracker();
        // With no ClientRelease settings, the release route answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await unreleased.CreateClient().GetAsync("/api/release")).StatusCode);

        using var released = new TestTracker(("ClientRelease:Version", "1.2.3"), ("ClientRelease:DownloadUrl", "http://downloads.example/m7.zip"), ("ClientRelease:Sha256", "ab"));
        var release = await released.CreateClient().GetFromJsonAsync<ClientReleaseResponse>("/api/release");
        // The configured version, URL and hash come back as given.
        Assert.Equal(new ClientReleaseResponse("1.2.3", "http://downloads.example/m7.zip", "ab"), release);
    }
}
