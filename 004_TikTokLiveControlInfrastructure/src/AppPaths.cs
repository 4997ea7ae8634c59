namespace TikTokLiveControl.Infrastructure;

/// <summary>
/// Resolves the program's relative paths (config/, data/, logs/) against one root folder, the
/// program folder unless set otherwise. Rooted paths are returned as they are.
/// </summary>
public static class AppPaths
{
    public static string Root { get; set; } = AppContext.BaseDirectory;

    public static string Resolve(string path)
    {
        var normalized = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        return Path.IsPathRooted(normalized) ? normalized : Path.GetFullPath(Path.Combine(Root, normalized));
    }

    /// <summary>
    /// Writes through a temporary file, so a reader never sees half a file.
    /// </summary>
    public static async Task WriteAllTextAtomicAsync(string path, string text, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, text, cancellationToken).ConfigureAwait(false);
        File.Move(temp, path, overwrite: true);
    }
}
