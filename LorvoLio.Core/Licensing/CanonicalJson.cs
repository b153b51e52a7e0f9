using System.Globalization;
using System.Text;
using System.Text.Json;

namespace LorvoLio.Core.Licensing;

/// <summary>
/// The canonical byte form that signatures cover: object members sorted by ordinal name at every
/// level and no insignificant whitespace, so member order and spacing in the source never matter.
/// </summary>
public static class CanonicalJson
{
    /// <summary>Parses text into an element that outlives its document.</summary>
    public static JsonElement Parse(string text)
    {
        using var doc = JsonDocument.Parse(text);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// The canonical UTF-8 bytes of <paramref name="element"/>. <paramref name="asciiOnly"/> escapes
    /// every non-ASCII character as \uXXXX; <paramref name="omit"/> names a top-level member left out.
    /// </summary>
    public static byte[] GetBytes(JsonElement element, bool asciiOnly, string? omit)
    {
        var sb = new StringBuilder();
        Write(sb, element, asciiOnly, omit);
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    private static void Write(StringBuilder sb, JsonElement element, bool ascii, string? omit)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                sb.Append('{');
                var first = true;
                foreach (var p in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    if (omit is not null && p.Name == omit) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, p.Name, ascii);
                    sb.Append(':');
                    Write(sb, p.Value, ascii, null);
                }
                sb.Append('}');
                break;
            case JsonValueKind.Array:
                sb.Append('[');
                var i = 0;
                foreach (var item in element.EnumerateArray())
                {
                    if (i++ > 0) sb.Append(',');
                    Write(sb, item, ascii, null);
                }
                sb.Append(']');
                break;
            case JsonValueKind.String:
                WriteString(sb, element.GetString() ?? "", ascii);
                break;
            default:
                // Numbers keep their source text; true, false and null are literals.
                sb.Append(element.GetRawText());
                break;
        }
    }

    private static void WriteString(StringBuilder sb, string s, bool ascii)
    {
        sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20 || (ascii && c > 0x7E))
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
