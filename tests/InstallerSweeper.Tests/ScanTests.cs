/*
 * End-to-end tests of InstallerScanner over temporary folders, plus unit tests of
 * ExeInstallChecker's name helpers and of AppxInstallChecker's list of display names. Each
 * scenario writes fixture files, registers a DisplayName under HKCU through RegistryEntry, scans
 * the folder and compares each row through AssertRow. The compared fields are the reason,
 * installer mark, install status and preselection. Expected reasons are built from Strings with
 * English set in the constructor, so they follow the text the scanner produces.
 */
using System.Text;
using DiscUtils.Iso9660;
using InstallerSweeper.Models;
using InstallerSweeper.Services;
using Xunit;

namespace InstallerSweeper.Tests;

public class ScanTests
{
    // Names that no real program has, so the tests match only what they register themselves.
    private const string FixtureName = "QzxwvSweeperFixture";
    /// <summary>
    /// Short content for fixture files; written as corrupt.zip, it is expected to be unreadable as
    /// a ZIP.
    /// </summary>
    private static readonly byte[] NotAPortableExecutable = [0x51, 0x7A, 0x78, 0x77, 0x76];

    public ScanTests() => Strings.Current = AppLanguage.English;

    /// <summary>
    /// Rows are keyed by file name, which is unique within one folder; ToDictionary would throw on
    /// a duplicate.
    /// </summary>
    internal static Dictionary<string, InstallerCandidate> ScanByName(string folder) =>
        InstallerScanner.Scan(folder).ToDictionary(c => c.FileName);

    /// <summary>
    /// Checks the four row fields that each scenario relies on; MsiTests uses it as well.
    /// </summary>
    internal static void AssertRow(InstallerCandidate row, string reason, string installerMark, string installStatus, bool isSelected)
    {
        Assert.Equal(reason, row.Reason);
        Assert.Equal(installerMark, row.IsInstallerMark);
        Assert.Equal(installStatus, row.InstallStatus);
        Assert.Equal(isSelected, row.IsSelected);
    }

    [Fact]
    public void Scan_ListsInstallerFilesLargestFirstWithTheirMarks()
    {
        using var folder = new TempFolder();
        // The built program's own assembly carries the version-info ProductName "InstallerSweeper".
        File.Copy(typeof(InstallerScanner).Assembly.Location, Path.Combine(folder.Path, "SweeperSetup.exe"));
        // The entry name contains "Setup" but matches no registered name, which gives a
        // detected-but-unmatched ZIP row.
        folder.Zip("bundle.zip", "QzxwvUnlistedSetup.exe", NotAPortableExecutable);
        // notes.txt is larger than the ZIP, yet it must not appear in the result, because its type
        // is not an installer type.
        folder.Write("notes.txt", new byte[500_000]);
        using var entry = new RegistryEntry(RegistryEntry.Uninstall, "InstallerSweeperTests.Scan", "InstallerSweeper Fixture Edition");

        List<InstallerCandidate> rows = InstallerScanner.Scan(folder.Path);

        // The order checks the largest-first sort: the copied assembly is far bigger than the
        // small ZIP.
        Assert.Equal(["SweeperSetup.exe", "bundle.zip"], rows.Select(r => r.FileName));
        // The executable matches because its ProductName "InstallerSweeper" is contained in the
        // registered DisplayName.
        AssertRow(rows[0], Strings.ExeInstalled("InstallerSweeper Fixture Edition", true), "△", "△", true);
        AssertRow(rows[1], Strings.ContainerEntriesDetectedNoMatch("ZIP", 1), "△", "？", false);
    }

    [Fact]
    public void Scan_OfMissingFolder_IsEmpty()
    {
        // A folder that does not exist yields an empty list rather than an exception.
        Assert.Empty(InstallerScanner.Scan(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
    }

    [Fact]
    public void Exe_FileNameFallbackRunsOnlyForInstallerKeywords()
    {
        // The three names cover a keyword after the product name, no keyword at all, and a keyword
        // attached to a name that is not registered.
        using var folder = new TempFolder();
        folder.Write(FixtureName + "Setup.exe", NotAPortableExecutable);
        folder.Write(FixtureName + ".exe", NotAPortableExecutable);
        folder.Write("QzxwvOther-Installer.exe", NotAPortableExecutable);
        using var entry = new RegistryEntry(RegistryEntry.Uninstall, "InstallerSweeperTests.Exe", FixtureName + " 1.0");

        var rows = ScanByName(folder.Path);

        AssertRow(rows[FixtureName + "Setup.exe"], Strings.ExeInstalled(FixtureName + " 1.0", true), "△", "△", true);
        // Without an installer keyword the file name is not used as a guess, so the row is
        // cautious and carries no marks.
        AssertRow(rows[FixtureName + ".exe"], Strings.CautiousExeReason, "？", "？", false);
        // The keyword earns the △ mark, but the guessed name matches nothing, so the status stays
        // unconfirmed.
        AssertRow(rows["QzxwvOther-Installer.exe"], Strings.InstallStatusUnconfirmed, "△", "？", false);
    }

    [Fact]
    public void Exe_ProductNameShorterThanThreeCharacters_IsUndetermined()
    {
        using var folder = new TempFolder();
        // Starts from the real assembly so that the image contains a valid version resource.
        byte[] image = File.ReadAllBytes(typeof(InstallerScanner).Assembly.Location);
        // The version resource holds "ProductName" then its UTF-16 value; overwrite the value with "AB".
        byte[] key = Encoding.Unicode.GetBytes("ProductName\0");
        byte[] value = Encoding.Unicode.GetBytes("InstallerSweeper");
        int keyAt = image.AsSpan().IndexOf(key);
        // Searching from the key's position finds the value that belongs to ProductName, not an
        // earlier occurrence of the same text.
        int valueAt = keyAt + image.AsSpan(keyAt).IndexOf(value);
        // Clearing the whole value buffer and then writing "AB" at its start leaves NUL padding,
        // so the byte length of the resource stays unchanged.
        value.AsSpan().Clear();
        Encoding.Unicode.GetBytes("AB").CopyTo(value, 0);
        value.CopyTo(image, valueAt);
        string exe = folder.Write("ab.exe", image);

        // "AB" is contained in "AB Tools", yet the result is null, because a name shorter than
        // three characters is too short to decide on.
        ExeCheckResult result = ExeInstallChecker.Check(exe, ["AB Tools"]);

        Assert.Equal("AB", result.ProductName);
        Assert.Null(result.IsLikelyInstalled);
    }

    [Fact]
    public void GuessProductNameFromFileName_StripsKeywordsAndSeparators()
    {
        // Keywords and separators are removed and the remaining parts are joined with spaces; a
        // name left empty gives null.
        Assert.Equal("Foo x64", ExeInstallChecker.GuessProductNameFromFileName("Foo-Setup_x64.exe"));
        Assert.Equal("Bar", ExeInstallChecker.GuessProductNameFromFileName("BarInstaller.exe"));
        Assert.Equal("ツール", ExeInstallChecker.GuessProductNameFromFileName("ツール_インストール.exe"));
        Assert.Null(ExeInstallChecker.GuessProductNameFromFileName("setup.exe"));
    }

    [Fact]
    public void FindFuzzyMatch_MatchesInBothDirectionsIgnoringCase()
    {
        // Containment counts in both directions: "foo" inside "Foo Studio 2" ignoring case, and
        // "Foo" inside "Foo Setup Tool".
        Assert.Equal("Foo Studio 2", ExeInstallChecker.FindFuzzyMatch("foo", ["Bar", "Foo Studio 2"]));
        Assert.Equal("Foo", ExeInstallChecker.FindFuzzyMatch("Foo Setup Tool", ["Bar", "Foo"]));
        Assert.Null(ExeInstallChecker.FindFuzzyMatch("Baz", ["Bar", "Foo"]));
    }

    [Fact]
    public void Zip_MatchedEntryIsLikelyAndPreselected_CorruptZipIsCautious()
    {
        using var folder = new TempFolder();
        // The entry sits in a subfolder, and the expected reason names it without the folder.
        folder.Zip("matched.zip", "bin/" + FixtureName + "Setup.exe", NotAPortableExecutable);
        folder.Write("corrupt.zip", NotAPortableExecutable);
        using var entry = new RegistryEntry(RegistryEntry.Uninstall, "InstallerSweeperTests.Zip", FixtureName + " 2.0");

        var rows = ScanByName(folder.Path);

        AssertRow(rows["matched.zip"],
            Strings.ContainerEntryInstalled("ZIP", FixtureName + "Setup.exe", FixtureName + " 2.0"), "△", "△", true);
        // A file that cannot be read as a ZIP gets the cautious reason for its kind, with no marks
        // and no preselection.
        AssertRow(rows["corrupt.zip"], Strings.CautiousReason(Strings.KindZipArchive), "？", "？", false);
    }

    [Fact]
    public void Iso_InstallerInSubfolderIsMatched_NonIsoIsCautious()
    {
        using var folder = new TempFolder();
        // Joliet lets the image keep the long, mixed-case file name.
        var builder = new CDBuilder { UseJoliet = true };
        builder.AddFile(@"Tools\" + FixtureName + "Setup.exe", NotAPortableExecutable);
        builder.Build(Path.Combine(folder.Path, "disc.iso"));
        // 4096 zero bytes with an .iso extension are not a readable image.
        folder.Write("fake.iso", new byte[4096]);
        using var entry = new RegistryEntry(RegistryEntry.Uninstall, "InstallerSweeperTests.Iso", FixtureName + " 3.0");

        var rows = ScanByName(folder.Path);

        AssertRow(rows["disc.iso"],
            Strings.ContainerEntryInstalled("ISO", FixtureName + "Setup.exe", FixtureName + " 3.0"), "△", "△", true);
        AssertRow(rows["fake.iso"], Strings.CautiousReason(Strings.KindIsoImage), "？", "？", false);
    }

    [Fact]
    public void Appx_DisplayNameIsMatched_UnresolvedResourcesAreSkipped()
    {
        using var folder = new TempFolder();
        folder.Write(FixtureName + "StoreSetup.exe", NotAPortableExecutable);
        // Registers one usable display name plus two forms the checker must skip: an "@{...}"
        // reference and an "ms-resource:" string.
        using var store = new RegistryEntry(RegistryEntry.AppxPackages, "InstallerSweeperTests.Store", FixtureName + "Store");
        using var braces = new RegistryEntry(RegistryEntry.AppxPackages, "InstallerSweeperTests.Braces", "@{QzxwvBraces}");
        using var resource = new RegistryEntry(RegistryEntry.AppxPackages, "InstallerSweeperTests.Resource", "ms-resource:QzxwvResource");

        // The names are read before scanning so that the filter can be checked directly.
        IReadOnlyList<string> names = AppxInstallChecker.GetInstalledDisplayNames();
        var rows = ScanByName(folder.Path);

        Assert.DoesNotContain("@{QzxwvBraces}", names);
        Assert.DoesNotContain("ms-resource:QzxwvResource", names);
        // The guessed name from the file matches the AppX display name, so AppX names take part in
        // the same matching as Uninstall entries.
        AssertRow(rows[FixtureName + "StoreSetup.exe"], Strings.ExeInstalled(FixtureName + "Store", true), "△", "△", true);
    }
}
