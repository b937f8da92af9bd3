/*
 * Scans a raw JSON frame just far enough to pull out its top-level "t" routing type and "kind"
 * string, without deserializing or checking the rest. A parse error, a non-object root or a type
 * over 32 characters makes the peek fail.
 */
using System.Text.Json;

namespace VALNOTRA.RemoteLink.Protocol;

public static class FramePeek
{
    /// <summary>Read only the routing type and command kind from a raw frame.
    /// No full validation - used to reject excess text traffic cheaply.</summary>
    public static bool TryPeek(ReadOnlySpan<byte> frame, out string type, out string kind)
    {
        // Outputs are set first, so every false return leaves type empty and kind null.
        type = "";
        kind = null;
        try
        {
            var reader = new Utf8JsonReader(frame, new JsonReaderOptions { MaxDepth = 8 });
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                return false;
            string t = null, k = null;
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                var isT = reader.ValueTextEquals("t");
                var isKind = reader.ValueTextEquals("kind");
                if (!reader.Read()) return false;
                if (isT && reader.TokenType == JsonTokenType.String)
                    t = reader.GetString();
                else if (isKind && reader.TokenType == JsonTokenType.String)
                    k = reader.GetString();
                else
                    reader.Skip();

                // Stops once the type is known and either it is not a command or the kind has also
                // been read, so the rest of the frame is never scanned.
                if (t is not null && (t != MessageTypes.Command || k is not null))
                    break;
            }
            if (t is null || t.Length > 32) return false;
            type = t;
            // An over-long kind is dropped to null, but the peek still succeeds.
            kind = k is { Length: <= 32 } ? k : null;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
