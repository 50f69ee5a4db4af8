/*
 * Copies chosen images into a per-user application data folder under random names, maps stored
 * names back to full paths, loads them as small frozen bitmaps, and deletes only its own copies.
 * Stored values may be bare names relative to that folder or rooted paths, and GetFullPath returns
 * null for missing files.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace RestoranPOS.Services;

public static class ImageService
{
    public static string ImagesFolder { get; }

    static ImageService()
    {
        ImagesFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RestoranPOS", "Images");
        Directory.CreateDirectory(ImagesFolder);
    }

    public static string? ImportImage(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return null;
        var extension = Path.GetExtension(sourcePath);
        // A GUID in N format is 32 hex digits, so "photo.png" becomes a unique name that keeps
        // ".png".
        var newName = $"{Guid.NewGuid():N}{extension}";
        var destinationPath = Path.Combine(ImagesFolder, newName);
        File.Copy(sourcePath, destinationPath, overwrite: true);
        // Only the bare name is returned, so callers store it relative to ImagesFolder.
        return newName;
    }

    public static string? GetFullPath(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        if (Path.IsPathRooted(fileName))
            return File.Exists(fileName) ? fileName : null;
        var subfolderPath = Path.Combine(ImagesFolder, fileName);
        return File.Exists(subfolderPath) ? subfolderPath : null;
    }

    public static BitmapImage? Load(string? fileName)
    {
        string? path = GetFullPath(fileName);
        if (path == null) return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open and
            // DeleteImage can remove it.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            // Decoding at 220 pixels wide saves memory, and the height follows the aspect ratio.
            bitmap.DecodePixelWidth = 220;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    public static void DeleteImage(string? fileName)
    {
        try
        {
            var full = GetFullPath(fileName);
            if (full != null && !Path.IsPathRooted(fileName!))  // only delete managed images, never user files
                File.Delete(full);
        }
        catch
        {
            // ignored
        }
    }
}
