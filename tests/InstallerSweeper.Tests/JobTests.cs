/*
 * Tests the app's parts outside folder scanning: moving a file to the Recycle Bin, saving and
 * loading settings with a fallback to defaults, language codes and switched text, the scan log
 * layout, the Downloads lookup, size formatting, whether XAML bindings name real
 * InstallerCandidate properties, and the embedded notices. Several tests set the static
 * Strings.Current before reading text, because the text returned depends on it. The scan log test
 * works on the real per-user log file, so it counts existing lines first and checks only what its
 * own call appends.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using InstallerSweeper.Models;
using InstallerSweeper.Services;
using Xunit;

namespace InstallerSweeper.Tests;

public class JobTests
{
    [Fact]
    public void MoveToRecycleBin_TakesTheFileOutOfItsFolder()
    {
        using var folder = new TempFolder();
        string file = folder.Write("old-setup.exe", [1, 2, 3]);

        RecycleBinHelper.MoveToRecycleBin(file);

        // Only the file's absence from its folder is checked; the contents of the bin are not
        // inspected.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void MoveToRecycleBin_OfMissingPath_ThrowsIOExceptionWithTheCode()
    {
        // English is set so the message pattern below matches, since other tests change this
        // shared static.
        Strings.Current = AppLanguage.English;
        // A fresh GUID file name gives a path that does not exist.
        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");

        var error = Assert.Throws<IOException>(() => RecycleBinHelper.MoveToRecycleBin(missing));

        // The code must be a positive integer with no leading zero, so a reported code of 0 would
        // fail the match.
        Assert.Matches(@"^Failed to move to the Recycle Bin \(code: [1-9]\d*\)$", error.Message);
    }

    [Fact]
    public void Settings_SaveThenLoad_GivesBothFieldsBack()
    {
        using var folder = new TempFolder();
        // The nested folder does not exist yet, so the round trip passes only if Save creates
        // missing parent folders.
        string file = Path.Combine(folder.Path, "nested", "settings.json");

        var settings = new AppSettings { TargetFolderPath = @"C:\Downloads", Language = "ja" };

        AppSettingsStore.Save(settings, file);

        Assert.Equal(settings, AppSettingsStore.Load(file));
    }

    [Fact]
    public void Settings_MissingOrBrokenFile_GivesDefaults()
    {
        using var folder = new TempFolder();
        // The u8 literal supplies the UTF-8 bytes of text that is not valid JSON.
        string broken = folder.Write("settings.json", "{ not json"u8.ToArray());

        // A missing path and a parse failure must both yield defaults instead of throwing.
        Assert.Equal(new AppSettings(), AppSettingsStore.Load(Path.Combine(folder.Path, "missing.json")));
        Assert.Equal(new AppSettings(), AppSettingsStore.Load(broken));
    }

    [Fact]
    public void Language_CodesCultureAndTextFollowTheChoice()
    {
        Assert.Equal(AppLanguage.Japanese, Strings.ParseCode("ja"));
        // An unknown code and null both fall back to English.
        Assert.Equal(AppLanguage.English, Strings.ParseCode("fr"));
        Assert.Equal(AppLanguage.English, Strings.ParseCode(null));
        Assert.Equal("ja", AppLanguage.Japanese.ToCode());
        Assert.Equal("en", AppLanguage.English.ToCode());
        // Detection takes the culture as an argument, so the result does not depend on the
        // machine's own culture.
        Assert.Equal(AppLanguage.Japanese, Strings.DetectDefaultLanguage(new CultureInfo("ja-JP")));
        Assert.Equal(AppLanguage.English, Strings.DetectDefaultLanguage(new CultureInfo("de-DE")));

        // ScanButton is read after each switch, which shows that the text follows Current at the
        // moment it is read.
        Strings.Current = AppLanguage.Japanese;
        Assert.Equal("スキャン", Strings.ScanButton);
        Strings.Current = AppLanguage.English;
        Assert.Equal("Scan", Strings.ScanButton);
    }

    [Fact]
    public void ScanLog_AppendsAHeaderAndThreeLinesPerCandidate()
    {
        // This is the real log under LocalApplicationData, not a temporary file.
        string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "InstallerSweeper", "logs", "scan.log");
        int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        var candidate = new InstallerCandidate
        {
            FullPath = @"C:\Downloads\tool-setup.exe", FileName = "tool-setup.exe", SizeBytes = 2048,
            LastWriteTime = new DateTime(2026, 5, 26, 9, 30, 0), Reason = "reason text",
            IsInstallerMark = "△", InstallStatus = "？", Diagnostic = "diagnostic text",
        };

        ScanLogger.LogScanResult(@"C:\Downloads", [candidate, candidate]);

        string[] added = File.ReadAllLines(log)[before..];
        // Seven lines come from one header plus three lines for each of the two candidates; the
        // same candidate is passed twice.
        Assert.Equal(7, added.Length);
        // Contains rather than Equal allows other text on the header line; the count in
        // parentheses is the length of the list.
        Assert.Contains(@"C:\Downloads（2 件）", added[0]);
        // 2048 bytes show as 2 KB and the time appears as yyyy-MM-dd HH:mm; the mark and status
        // fields do not appear on this line.
        Assert.Equal("  tool-setup.exe | 2 KB | 更新日 2026-05-26 09:30", added[1]);
        Assert.Equal("    判定理由: reason text", added[2]);
        Assert.Equal("    判定根拠: diagnostic text", added[3]);
    }

    [Fact]
    public void DefaultFolder_IsTheShellsDownloadsFolder()
    {
        string path = KnownFolders.GetDownloadsPath();

        Assert.True(Directory.Exists(path));
        // TrimEnd covers a trailing backslash, which would otherwise make GetFileName return an
        // empty string.
        Assert.Equal("Downloads", Path.GetFileName(path.TrimEnd('\\')));
    }

    [Fact]
    public void FormatSize_ClimbsUnitsAndStopsAtGigabytes()
    {
        // Each step divides by 1024: 2048 gives 2 KB and 5<<20 gives 5 MB, while 2<<40 shows as
        // 2048 GB because GB is the largest unit.
        Assert.Equal("500 B", InstallerCandidate.FormatSize(500));
        Assert.Equal("2 KB", InstallerCandidate.FormatSize(2048));
        Assert.Equal("5 MB", InstallerCandidate.FormatSize(5L << 20));
        Assert.Equal("2048 GB", InstallerCandidate.FormatSize(2L << 40));
    }

    [Fact]
    public void MainWindowBindings_NameCandidateProperties()
    {
        string xaml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "MainWindow.xaml"));
        // The pattern takes the first word after "{Binding", with or without "Path=", so a dotted
        // path such as A.B yields only A.
        string[] paths = Regex.Matches(xaml, @"\{Binding\s+(?:Path=)?(\w+)").Select(m => m.Groups[1].Value).ToArray();

        // Assert.All passes on an empty list, so the next assertion guards against the pattern
        // matching nothing.
        Assert.All(paths, p => Assert.NotNull(typeof(InstallerCandidate).GetProperty(p)));
        Assert.Contains("LastWriteTimeDisplay", paths);
    }

    [Fact]
    public void ThirdPartyNotices_AreEmbeddedUnderTheNameTheWindowReads()
    {
        using Stream? stream = typeof(InstallerCandidate).Assembly.GetManifestResourceStream("ThirdPartyNotices.md");
        // The lookup uses the bare name "ThirdPartyNotices.md", with no namespace prefix.
        Assert.NotNull(stream);
        string text = new StreamReader(stream).ReadToEnd();

        // Checks for one listed library and for a line of its license text.
        Assert.Contains("DiscUtils", text);
        Assert.Contains("Permission is hereby granted, free of charge, to any person obtaining a", text);
    }
}
