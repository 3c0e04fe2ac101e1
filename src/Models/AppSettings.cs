/*
 * Loads the signaling server address from appsettings.json in the program's folder, matching names
 * case-insensitively and in camel case through the Web serializer defaults.
 */
using System.IO;
using System.Text.Json;

namespace HMWMC.Remote.App.Models;

public sealed class AppSettings
{
    /// <summary>
    /// Used when appsettings.json is missing or does not set this key.
    /// </summary>
    public string SignalingUrl { get; set; } = "ws://localhost:5080/ws";

    /// <summary>Reads appsettings.json beside the program; the defaults where it is missing.</summary>
    public static AppSettings Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(path))
            return new AppSettings();

        // A file holding the JSON literal null yields the defaults, while malformed JSON throws a
        // JsonException.
        return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? new AppSettings();
    }
}
