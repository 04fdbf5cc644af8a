/*
 * Reduces PowerShell error output to one readable line. Text that is not CLIXML is returned
 * trimmed. In CLIXML, each Error-stream string is unescaped and split into lines, and the first
 * line that is not position info, a '+' continuation, CategoryInfo or FullyQualifiedErrorId is
 * returned. If none remains, a fixed Portuguese message is returned.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace GallaRia.Services;

internal static class PowerShellErrorFormatter
{
    private const string UnreadableError = "O PowerShell retornou um erro de disco sem detalhes legíveis.";

    public static string Decode(string value)
    {
        // Null becomes an empty string, which is not CLIXML and so comes back as empty.
        var trimmed = (value ?? "").Trim();
        if (!trimmed.StartsWith("#< CLIXML", StringComparison.OrdinalIgnoreCase)
            && !trimmed.Contains("<Objs Version=", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        // The lazy, single-line pattern takes each Error string separately, even when its text
        // spans lines.
        foreach (Match match in Regex.Matches(trimmed, "<S S=\"Error\">(?<message>.*?)</S>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            foreach (var rawLine in DecodeCliXmlText(match.Groups["message"].Value).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                var line = rawLine.Trim();
                if (line.Length == 0) continue;
                if (!line.StartsWith("At line:", StringComparison.OrdinalIgnoreCase)
                    && !line.StartsWith("No linha:", StringComparison.OrdinalIgnoreCase)
                    && !line.StartsWith("CategoryInfo", StringComparison.OrdinalIgnoreCase)
                    && !line.StartsWith("FullyQualifiedErrorId", StringComparison.OrdinalIgnoreCase)
                    && !line.StartsWith('+'))
                {
                    return line;
                }
            }
        }

        return UnreadableError;
    }

    private static string DecodeCliXmlText(string value)
    {
        var text = WebUtility.HtmlDecode(value);
        // CLIXML escapes characters as _xHHHH_. For example, _x000A_ becomes a line feed, which
        // the caller then splits on.
        return Regex.Replace(text, "_x(?<code>[0-9A-Fa-f]{4})_",
            match => ((char)Convert.ToInt32(match.Groups["code"].Value, 16)).ToString());
    }
}
