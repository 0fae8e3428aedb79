using System.IO;

namespace Peltalix.Desktop.Services;

/// <summary>
/// The program's folders, all under the user's local application data folder in a folder named for
/// the program. The properties only build paths; EnsureRequiredFolders creates them.
/// </summary>
public static class AppPathsService
{
    private const string ProgramFolderName = "Peltalix";
    private const string DatabaseFileName = "peltalix.mdf";

    public static string RootFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        ProgramFolderName);

    public static string DataFolder => Path.Combine(RootFolder, "Data");

    public static string ImagesFolder => Path.Combine(RootFolder, "Images");

    public static string BackupFolder => Path.Combine(RootFolder, "Backup");

    /// <summary>
    /// The local database file path kept in the settings; its file name without extension
    /// ("peltalix") is the default database name.
    /// </summary>
    public static string DatabasePath => Path.Combine(DataFolder, DatabaseFileName);

    public static void EnsureRequiredFolders()
    {
        Directory.CreateDirectory(RootFolder);
        Directory.CreateDirectory(DataFolder);
        Directory.CreateDirectory(ImagesFolder);
        Directory.CreateDirectory(BackupFolder);
    }

    /// <summary>
    /// Copies an image into the images folder as "prefix-original name.ext" and returns the copy's
    /// path, so the stored path keeps working after the source file moves. Choosing the same file
    /// again overwrites the earlier copy. A file already inside the images folder is returned as is.
    /// </summary>
    public static string CopyImageToImagesFolder(string sourcePath, string prefix)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new FileNotFoundException("ملف الصورة غير موجود.", sourcePath);
        }

        EnsureRequiredFolders();

        var extension = Path.GetExtension(sourcePath);
        var originalName = SanitizeFileName(Path.GetFileNameWithoutExtension(sourcePath));
        var safePrefix = SanitizeFileName(string.IsNullOrWhiteSpace(prefix) ? "image" : prefix.Trim());
        var fileName = string.IsNullOrWhiteSpace(originalName)
            ? safePrefix + extension
            : $"{safePrefix}-{originalName}{extension}";
        var targetPath = Path.Combine(ImagesFolder, fileName);

        if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
        {
            return targetPath;
        }

        File.Copy(sourcePath, targetPath, overwrite: true);
        return targetPath;
    }

    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray();
        return new string(chars).Trim();
    }
}
