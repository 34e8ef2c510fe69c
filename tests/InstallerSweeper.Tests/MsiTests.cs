/*
 * Checks MSI detection against Fixtures/Sample.msi in the test output folder. The package counts
 * as installed when a temporary HKCU Uninstall key is named after its ProductCode, and as not
 * installed when no such key exists. A file that is not an MSI gives null, and its Detail names
 * the call that failed. The last test runs the full folder scan over a plain MSI, a ZIP that holds
 * it and an unreadable MSI.
 */
using InstallerSweeper.Services;
using Xunit;

namespace InstallerSweeper.Tests;

public class MsiTests
{
    // The ProductCode of Fixtures/Sample.wxs.
    private const string ProductCode = "{6F1C3A52-8E0B-4D7A-9C21-3B5E7D9A0F14}";
    private static readonly string SampleMsi = Path.Combine(AppContext.BaseDirectory, "Fixtures", "Sample.msi");

    /// <summary>
    /// xUnit creates a new instance for each test, so English is set before every one, and the
    /// expected text built from Strings matches.
    /// </summary>
    public MsiTests() => Strings.Current = AppLanguage.English;

    [Fact]
    public void Check_FindsTheRegisteredProductCode()
    {
        // The key name is the ProductCode itself; disposing the entry removes it again.
        using var entry = new RegistryEntry(RegistryEntry.Uninstall, ProductCode, "Sweeper Fixture Package");

        MsiCheckResult result = MsiInstallChecker.Check(SampleMsi);

        Assert.True(result.IsInstalled);
        Assert.Equal(ProductCode, result.ProductCode);
        Assert.Equal("Sweeper Fixture Package", result.MatchedDisplayName);
    }

    [Fact]
    public void Check_IsFalseWhenNothingIsRegistered_NullForAFileThatIsNotAnMsi()
    {
        using var folder = new TempFolder();
        string notMsi = folder.Write("broken.msi", [1, 2, 3]);

        // With no registry entry, the same package reads as not installed, while its ProductCode
        // is still read.
        MsiCheckResult unregistered = MsiInstallChecker.Check(SampleMsi);
        MsiCheckResult broken = MsiInstallChecker.Check(notMsi);

        Assert.False(unregistered.IsInstalled);
        Assert.Equal(ProductCode, unregistered.ProductCode);
        // Null means the state could not be determined, which is distinct from false.
        Assert.Null(broken.IsInstalled);
        Assert.Contains("MsiOpenPackageEx", broken.Detail);
    }

    [Fact]
    public void Scan_MarksInstalledMsiAndZippedMsiAndPreselectsThem()
    {
        using var folder = new TempFolder();
        File.Copy(SampleMsi, Path.Combine(folder.Path, "sample.msi"));
        folder.Zip("sample.zip", "sample.msi", File.ReadAllBytes(SampleMsi));
        folder.Write("other.msi", [1, 2, 3]);
        using var entry = new RegistryEntry(RegistryEntry.Uninstall, ProductCode, "Sweeper Fixture Package");

        var rows = ScanTests.ScanByName(folder.Path);

        // Arguments are the reason, installer mark, install status and preselection; a plain MSI
        // gets ◯ for both marks.
        ScanTests.AssertRow(rows["sample.msi"], Strings.MsiInstalled("Sweeper Fixture Package"), "◯", "◯", true);
        // Inside a ZIP the matched MSI lowers the installer mark to △, while the install status
        // stays ◯.
        ScanTests.AssertRow(rows["sample.zip"],
            Strings.ContainerEntryInstalled("ZIP", "sample.msi", "Sweeper Fixture Package"), "△", "◯", true);
        // An MSI that cannot be opened keeps the ◯ mark from its extension, but gets status ？ and
        // is not preselected.
        ScanTests.AssertRow(rows["other.msi"], Strings.InstallStatusUnknown, "◯", "？", false);
    }
}
