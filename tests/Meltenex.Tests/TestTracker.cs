using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Meltenex.Protocol;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Meltenex.Tests;

/// <summary>
/// The tracker's own Program pipeline on a test server, with settings laid over it and its content
/// root (where accounts.json lives) in a folder of the test's.
/// </summary>
internal sealed class TestTracker(string contentRoot, params (string Key, string Value)[] settings)
    : WebApplicationFactory<Meltenex.Tracker.Program>
{
    public const string Password = "access-pw";
    public const string Alice = "AB0500203-alice";
    public const string Bob = "CD0700304-bob";
    public const string Carol = "EF0900405-carol";

    public TestTracker(params (string Key, string Value)[] settings)
        : this(Directory.CreateTempSubdirectory().FullName, [("AccessPassword", Password), .. settings])
    {
    }

    public string ContentRoot => contentRoot;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseContentRoot(contentRoot);
        // Later settings win, so a test may override the access password.
        foreach (var (key, value) in settings)
            builder.UseSetting("MeltenexTracker:" + key, value);
    }

    public Task<HttpResponseMessage> Post(string route, object body) => CreateClient().PostAsJsonAsync(route, body);

    public async Task<T> Post<T>(string route, object body)
    {
        HttpResponseMessage response = await Post(route, body);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    public Task<HttpResponseMessage> GetAsAdmin(string route, string password)
    {
        HttpClient client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + password)));
        return client.GetAsync(route);
    }

    public Task<PeerCandidateSet> Register(string userId, bool relay = false, int port = 4000)
        => Post<PeerCandidateSet>("/api/peers/register", new PeerCandidateRegistration(
            userId, Password, [new("h1", PeerTransportProtocol.Udp, "127.0.0.1", port, PeerCandidateType.Host, 10)],
            userId[10..], RelayAvailable: relay));

    public static PeerIdentityRegistration Identity(string userId, ECDsa key, string publicKey)
        => new(userId, Password, publicKey, "agree", TestKeys.Sign(key, PeerIdentityProof.CreatePayload(userId, publicKey, "agree")));

    /// <summary>
    /// Registers an identity for the user and answers its signing key.
    /// </summary>
    public async Task<ECDsa> Pin(string userId)
    {
        var (key, publicKey) = TestKeys.Create();
        await Post<PeerPublicIdentity>("/api/identity/register", Identity(userId, key, publicKey));
        return key;
    }
}

/// <summary>
/// P-256 keys and signatures made in the test, as a client makes them.
/// </summary>
internal static class TestKeys
{
    public static (ECDsa Key, string PublicKey) Create()
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (key, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }

    public static string Sign(ECDsa key, byte[] payload) => Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256));

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static TrackerRequestAuthentication Authenticate(ECDsa key, string operation, string userId)
        => new(Now, "nonce-1", Sign(key, TrackerRequestProof.CreatePayload(operation, userId, Now, "nonce-1")));
}
