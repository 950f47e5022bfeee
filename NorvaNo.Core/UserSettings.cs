using System;
using System.IO;
using System.Text.Json;

namespace NorvaNo.Core;

/// <summary>The user's preferences in <c>&lt;dataRoot&gt;/settings.json</c>, e.g. <c>{"startMinimized": true}</c>.</summary>
public sealed class UserSettings
{
    /// <summary>When true, startup does not open the dashboard while every agent is healthy.</summary>
    public bool StartMinimized { get; set; }

    /// <summary>A missing or invalid file gives the defaults.</summary>
    public static UserSettings Load(string dataRoot)
    {
        try
        {
            var json = File.ReadAllText(Path.Combine(dataRoot, "settings.json"));
            return JsonSerializer.Deserialize<UserSettings>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                ?? new UserSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new UserSettings();
        }
    }
}
