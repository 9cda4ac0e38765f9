/*
 * Builds JSON text by hand: Str turns one string into a quoted, escaped JSON string literal, and
 * Arr joins such literals into a JSON array.
 */
namespace LanmeTo.Revit;

using System.Collections.Generic;
using System.Linq;
using System.Text;

internal static class Json
{
    public static string Str(string? s)
    {
        if (s is null) return "null";
        var b = new StringBuilder("\"");
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': b.Append("\\\""); break;
                case '\\': b.Append("\\\\"); break;
                case '\n': b.Append("\\n"); break;
                case '\r': b.Append("\\r"); break;
                case '\t': b.Append("\\t"); break;
                default:
                    if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
                    else b.Append(c);
                    break;
            }
        }
        return b.Append('"').ToString();
    }

    public static string Arr(IEnumerable<string> items)
        => "[" + string.Join(",", items.Select(Str)) + "]";
}
