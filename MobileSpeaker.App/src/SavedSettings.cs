/*
 * Stores the chosen output, adapter and local-playback flag as JSON under local app data. Load
 * returns default settings when the file is missing, unreadable, malformed or holds JSON null.
 * Save writes a temporary file and moves it over the old one.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace MobileSpeaker.App;
internal sealed record SavedSettings(string? OutputId,
    string? Adapter, bool PlaySoundOnComputer = false)
{
    static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MobileSpeaker",
        "settings.json");
    public static SavedSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<SavedSettings>(File.ReadAllText(SettingsPath))
                ?? new SavedSettings(null, null);
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new SavedSettings(null, null);
        }
    }
    /// <summary>
    /// JsonIgnore keeps Address out of the file; it is null unless Adapter parses as an IPv4
    /// address.
    /// </summary>
    [JsonIgnore]
    public IPAddress? Address
        => IPAddress.TryParse(Adapter, out IPAddress? address)
        && address.AddressFamily == AddressFamily.InterNetwork ? address : null;
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Writing to a unique temporary file means a partial write never replaces settings.json;
        // the finally block removes the temporary file when the move did not happen.
        string temporary = SettingsPath + "." + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(this));
            File.Move(temporary, SettingsPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
