/*
 * Builds and parses a plain-text user-info exchange. A request is a user id cut to nine characters
 * followed by "N?". The response is CRLF-separated lines: the id wrapped in <ix></ix>, then one
 * line per profile field tagged <A> through <I>, closed by the end marker. ParseResponse reads
 * these back, taking the id separately and mapping each single-letter tag to its field, so any tag
 * that is absent becomes an empty string.
 */
namespace Meltenex.Protocol;

public sealed record UserInfoWireProfile(
    string UserId = "",
    string Nickname = "",
    string Message = "",
    string ConnectionLabel = "",
    string Website = "",
    string Interests = "",
    string Country = "",
    string Languages = "",
    string Email = "",
    string Role = "");

public static class UserInfoProtocol
{
    public const string EndMarker = "::end";

    public static string BuildRequest(string userId)
        => MeltenexIdPart(userId) + "N?";

    public static bool TryParseRequest(string requestText, out string userId)
    {
        userId = string.Empty;
        // The id must fill nine characters before "N?", so a request built from a shorter id, such
        // as "abcN?", does not parse; any text after position 10 is ignored.
        if (requestText.Length < 11 ||
            requestText[9] != 'N' ||
            requestText[10] != '?')
        {
            return false;
        }

        userId = requestText[..9];
        return true;
    }

    public static string BuildResponse(UserInfoWireProfile profile)
    {
        string[] lines =
        [
            "<ix>" + MeltenexIdPart(profile.UserId) + "</ix>",
            "<A>" + profile.Nickname,
            "<B>" + profile.Message,
            "<C>" + profile.ConnectionLabel,
            "<D>" + profile.Website,
            "<E>" + profile.Interests,
            "<F>" + profile.Country,
            "<G>" + profile.Languages,
            "<H>" + profile.Email,
            "<I>" + profile.Role,
        ];
        // No line break follows the end marker.
        return string.Join("\r\n", lines) + "\r\n" + EndMarker;
    }

    public static UserInfoWireProfile ParseResponse(string response)
    {
        // Lines are already trimmed, so "<A>Bob" maps 'A' to "Bob"; tags are case-sensitive, and a
        // repeated tag makes ToDictionary throw.
        Dictionary<char, string> fields = Lines(response)
            .Where(line => line.Length >= 3 && line[0] == '<' && line[2] == '>')
            .ToDictionary(line => line[1], line => line[3..]);

        return new UserInfoWireProfile(
            UserId: ExtractUserId(response),
            Nickname: fields.GetValueOrDefault('A') ?? string.Empty,
            Message: fields.GetValueOrDefault('B') ?? string.Empty,
            ConnectionLabel: fields.GetValueOrDefault('C') ?? string.Empty,
            Website: fields.GetValueOrDefault('D') ?? string.Empty,
            Interests: fields.GetValueOrDefault('E') ?? string.Empty,
            Country: fields.GetValueOrDefault('F') ?? string.Empty,
            Languages: fields.GetValueOrDefault('G') ?? string.Empty,
            Email: fields.GetValueOrDefault('H') ?? string.Empty,
            Role: fields.GetValueOrDefault('I') ?? string.Empty);
    }

    private static string ExtractUserId(string response)
    {
        int start = response.IndexOf("<ix>", StringComparison.Ordinal);
        if (start < 0)
        {
            return string.Empty;
        }

        start += "<ix>".Length;
        int end = response.IndexOf("</ix>", start, StringComparison.Ordinal);
        // An opening tag with no closing tag also yields an empty id.
        return end < 0 ? string.Empty : response[start..end];
    }

    private static IEnumerable<string> Lines(string response)
    {
        // Line ends are normalised to "\n" before splitting; blank lines are dropped and the
        // marker and id lines are removed.
        return response
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line != EndMarker && !line.StartsWith("<ix>", StringComparison.Ordinal));
    }

    private static string MeltenexIdPart(string userId)
    {
        string trimmed = userId.Trim();
        // For example, "  abcdefghijk " becomes "abcdefghi", while a shorter id is returned
        // trimmed but otherwise unchanged.
        return trimmed.Length < 9 ? trimmed : trimmed[..9];
    }
}
