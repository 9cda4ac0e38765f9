using System;
using System.IO;
using System.Text.RegularExpressions;

#nullable disable

namespace LanmeTo.Revit;

/// <summary>
/// Where to look for the LanmeTo service.
///
/// The default is the hosted service. The LANMETO_URL environment variable overrides it; failing
/// that, an optional JSON file in the user's data folder can:
///
///     %APPDATA%\LanmeTo\revit.json    { "baseUrl": "https://example.com" }
/// </summary>
internal static class Settings
{
    public const string DefaultBaseUrl = "https://www.lanmeto.example";

    // %LOCALAPPDATA%\LanmeTo.
    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeTo");

    public static string BaseUrl
    {
        get
        {
            string env = Environment.GetEnvironmentVariable("LANMETO_URL");
            // The environment variable wins over the file, and a whitespace-only value is ignored.
            if (!string.IsNullOrWhiteSpace(env)) return Trim(env);

            try
            {
                // Optional override in the roaming profile.
                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanmeTo", "revit.json");
                if (File.Exists(path))
                {
                    // Only the first "baseUrl" string value is taken; the rest of the JSON is not
                    // parsed.
                    var m = Regex.Match(File.ReadAllText(path), "\"baseUrl\"\\s*:\\s*\"([^\"]+)\"");
                    if (m.Success) return Trim(m.Groups[1].Value);
                }
            }
            catch (Exception ex)
            {
                // A read error falls back to the default.
                Log.Write("Settings", ex);
            }

            return DefaultBaseUrl;
        }
    }

    public static string PanelUrl => BaseUrl + "/revit";

    private static string Trim(string url) => url.Trim().TrimEnd('/');
}
