/*
 * Shared application name, version, peer limit, tracker settings, service ports 980 to 985 and
 * single-letter command codes for the legacy protocol.
 */
namespace Meltenex.Protocol;

public static class MeltenexConstants
{
    public const string AppName = "Meltenex7";
    public const string AppVersion = "0.0.0.1";
    public const int MaxPeers = 200;
    public const string DefaultTrackerHost = "tracker.example";
    public const string LegacyTrackerPath = "/_i_.php";
    public const int HttpPort = 80;
    public const int MajorPort = 980;
    public const int FileDownloadPort = 981;
    public const int ChatPort = 982;
    public const int DownloadPort = 983;
    public const int ExplorerPort = 984;
    public const int ConnectivityPort = 985;
    public const char TekOnlineCommand = 'T';
    public const char UserInfoCommand = 'N';
    public const char ExpressMessageCommand = 'M';
    public const char ExplorerCommand = 'X';
    public const string LegacyUserAgentPrefix = "_MELTENEX7_";
    /// <summary>
    /// The legacy user agent is the prefix followed by one no-break space (U+00A0), so it differs
    /// from the bare prefix.
    /// </summary>
    public static string LegacyUserAgent => LegacyUserAgentPrefix + "\u00A0";
}
