/*
 * Encodes and decodes the four text frames of a chat session: a handshake carrying a user id and
 * an optional rendezvous token, a typing signal, a close signal, and a nickname-plus-text message.
 * The Build methods produce frames. TryParse recognises them by testing typing first, then close,
 * then handshake, then message, and hands back an Unknown record holding the raw text when nothing
 * matches. Line breaks inside message text travel as "$ZATY" and are turned back into CRLF on
 * parse.
 */
namespace Meltenex.Protocol;

public sealed record ChatWireMessage(
    ChatWireMessageKind Kind,
    string UserId,
    string Nickname,
    string Text,
    string RendezvousToken = "")
{
    /// <summary>
    /// The typing signal is a single no-break space, and TryParse checks only the first character,
    /// so any frame starting with it counts as typing.
    /// </summary>
    private const char TypingCharacter = '\u00A0';
    private const string MessagePrefix = "ZATY";
    private const string HandshakePrefix = "<ZATC><";
    private const string CloseMessage = "<ZATX>";
    private const string NewLine = "\r\n";
    private const string NicknameEnd = " :" + NewLine;

    /// <summary>
    /// For example, user " abcdefghijk " with token "t1" gives "&lt;ZATC&gt;&lt;abcdefghi|t1&gt;".
    /// A blank token leaves out the "|" part.
    /// </summary>
    public static string BuildHandshake(string userId, string rendezvousToken = "")
        => HandshakePrefix + MeltenexIdPart(userId)
        + (string.IsNullOrWhiteSpace(rendezvousToken) ? string.Empty : "|" + rendezvousToken) + ">";

    public static string BuildTyping() => TypingCharacter.ToString();
    public static string BuildClose() => CloseMessage;
    /// <summary>
    /// For nickname " Ann " and text "hi\r\nyo" the frame is "ZATYAnn :\r\nhi$ZATYyo$".
    /// </summary>
    public static string BuildMessage(string nickname, string text)
        => MessagePrefix + nickname.Trim() + NicknameEnd + text.Replace(NewLine, "$ZATY", StringComparison.Ordinal) + "$";

    public static bool TryParse(string wireText, out ChatWireMessage message)
    {
        // This fallback keeps the raw text in Text, so a caller still has it when false is
        // returned.
        message = new ChatWireMessage(ChatWireMessageKind.Unknown, string.Empty, string.Empty, wireText);
        if (string.IsNullOrEmpty(wireText))
        {
            return false;
        }

        if (wireText[0] == TypingCharacter)
        {
            message = new ChatWireMessage(ChatWireMessageKind.Typing, string.Empty, string.Empty, string.Empty);
            return true;
        }

        if (string.Equals(wireText, CloseMessage, StringComparison.Ordinal))
        {
            message = new ChatWireMessage(ChatWireMessageKind.Closed, string.Empty, string.Empty, string.Empty);
            return true;
        }

        if (wireText.StartsWith(HandshakePrefix, StringComparison.Ordinal) && wireText.EndsWith('>'))
        {
            // The slice drops the prefix and the final '>'. Splitting at the first '|' only lets
            // the token itself contain '|'.
            var parts = wireText[HandshakePrefix.Length..^1].Split('|', 2);
            message = new ChatWireMessage(
                ChatWireMessageKind.Handshake,
                parts[0],
                string.Empty,
                string.Empty,
                parts.Length == 2 ? parts[1] : string.Empty);
            return true;
        }

        if (!wireText.StartsWith(MessagePrefix, StringComparison.Ordinal)
            || !wireText.EndsWith('$'))
        {
            return false;
        }

        // Drops the "ZATY" prefix and the closing "$"; the nickname ends at the first " :" + CRLF.
        var body = wireText[MessagePrefix.Length..^1];
        // Because the first " :" + CRLF is taken, the message text may contain that sequence
        // again.
        var separator = body.IndexOf(NicknameEnd, StringComparison.Ordinal);
        if (separator < 0)
        {
            return false;
        }

        message = new ChatWireMessage(
            ChatWireMessageKind.Message,
            string.Empty,
            body[..separator].Trim(),
            body[(separator + NicknameEnd.Length)..].Replace("$ZATY", NewLine, StringComparison.Ordinal));
        return true;
    }

    /// <summary>
    /// Trims the id and keeps at most its first 9 characters; a shorter id is kept whole.
    /// </summary>
    private static string MeltenexIdPart(string userId)
    {
        var value = userId.Trim();
        return value.Length < 9 ? value : value[..9];
    }
}
