using System.Text.Encodings.Web;
using System.Text.Json;

namespace TikTokLiveControl.Infrastructure;

public static class JsonOptions
{
    /// <summary>
    /// Files the program keeps: indented, property names as written, read without regard to case.
    /// </summary>
    public static JsonSerializerOptions Default { get; } = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Messages exchanged with pages and the board: camelCase names.
    /// </summary>
    public static JsonSerializerOptions CamelCase { get; } = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}
