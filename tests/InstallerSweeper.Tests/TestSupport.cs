/*
 * Fixtures that undo themselves in Dispose: a temporary folder with writers for plain files and
 * single-entry ZIPs, and an HKCU key holding one DisplayName. Tests wrap both in using. Parallel
 * runs are turned off for the whole assembly, because the tests share the registry, the scan log
 * and the static Strings.Current.
 */
using System.IO.Compression;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallerSweeper.Tests;

/// <summary>A temporary folder that is deleted when the test ends.</summary>
internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance creates its own new folder when it is constructed.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("InstallerSweeperTests").FullName;

    public string Write(string name, byte[] content)
    {
        // System.IO.Path is spelled out because the Path property hides the class name.
        string path = System.IO.Path.Combine(Path, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    public string Zip(string name, string entryName, byte[] content)
    {
        string path = System.IO.Path.Combine(Path, name);
        using ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create);
        using Stream stream = archive.CreateEntry(entryName).Open();
        // The using declarations dispose the entry stream and then the archive when the method
        // returns, and that is when the ZIP is completed on disk.
        stream.Write(content);
        return path;
    }

    /// <summary>
    /// The recursive delete removes everything the test wrote into the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>A DisplayName written under a new HKCU key; the key is deleted when the test ends.</summary>
internal sealed class RegistryEntry : IDisposable
{
    public const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    public const string AppxPackages =
        @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    private readonly string _keyPath;

    public RegistryEntry(string parent, string keyName, string displayName)
    {
        // CreateSubKey also creates the parent path if it is missing, and it opens the key if it
        // already exists.
        _keyPath = parent + "\\" + keyName;
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(_keyPath);
        key.SetValue("DisplayName", displayName);
    }

    /// <summary>
    /// Passing false for throwOnMissingSubKey keeps disposal from throwing if the key is already
    /// gone.
    /// </summary>
    public void Dispose() => Registry.CurrentUser.DeleteSubKeyTree(_keyPath, throwOnMissingSubKey: false);
}
