using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace Launcher;

// Members that newer .NET offers and .NET Framework 4.8 lacks, so the call sites stay as written.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal enum HighDpiMode
{
    DpiUnawareGdiScaled
}

internal static class NetFrameworkCompat
{
    extension(Application)
    {
        // Without a manifest .NET Framework already draws DPI-unaware with GDI scaling.
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => true;
    }

    extension(Environment)
    {
        // The launcher's own exe (under Mono the process itself is mono).
        public static string? ProcessPath => typeof(Program).Assembly.Location;
    }

    extension(Process process)
    {
        public Task WaitForExitAsync() => Task.Run(process.WaitForExit);

        public void Kill(bool entireProcessTree) => process.Kill();
    }

    extension(ZipArchive archive)
    {
        public void ExtractToDirectory(string destinationDirectoryName, bool overwriteFiles)
        {
            // Trimming and then adding one separator makes the prefix check below reject siblings
            // that share a name prefix, e.g. root "/x/dest/" does not match "/x/dest2/a".
            string root = Path.GetFullPath(destinationDirectoryName).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var entry in archive.Entries)
            {
                string path = Path.GetFullPath(Path.Combine(root, entry.FullName));
                // An entry name with ".." can resolve outside root after GetFullPath; such an
                // entry aborts the whole extraction.
                if (!path.StartsWith(root, StringComparison.Ordinal)) throw new IOException($"Zip entry {entry.FullName} would extract outside {destinationDirectoryName}.");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // An entry with an empty Name is a directory entry, so only its folder is created.
                if (entry.Name.Length > 0) entry.ExtractToFile(path, overwriteFiles);
            }
        }
    }
}
