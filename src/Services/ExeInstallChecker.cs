/*
 * Reads installed-program names from the registry's Uninstall keys and guesses whether an
 * installer executable belongs to one of them by loose substring matching.
 * GetInstalledDisplayNames builds the name list. Check and CheckByFileName then match that list
 * against either the file's version-info product name or a name guessed from the file name. Each
 * returns an ExeCheckResult whose IsLikelyInstalled is null when the candidate is too short to
 * judge, true on a match and false otherwise. No state is kept between calls.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace InstallerSweeper.Services;

// .exe判定の根拠となるバージョン情報とインストール済みソフト一覧の照合結果。
public readonly record struct ExeCheckResult(
    string? ProductName,
    string? MatchedDisplayName,
    bool? IsLikelyInstalled
);

public static class ExeInstallChecker
{
    // 製品名らしさを判断するのに短すぎる・曖昧すぎる値を除外するための最小文字数
    private const int MinimumProductNameLength = 3;

    // ファイル名からキーワードを除いた推測名でのフォールバック照合（CheckByFileName参照）に使う最小文字数。
    private const int MinimumGuessedNameLength = 4;

    /// <summary>
    /// The HKLM Uninstall key in its native and WOW6432Node forms; only the first entry is also
    /// read under HKCU.
    /// </summary>
    private static readonly string[] UninstallKeyRoots =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
    ];

    /// <summary>
    /// Duplicates are kept, so a product registered in several keys appears more than once; order
    /// is HKLM roots first, then HKCU.
    /// </summary>
    public static IReadOnlyList<string> GetInstalledDisplayNames()
    {
        var names = new List<string>();

        foreach (var rootPath in UninstallKeyRoots)
        {
            using var hklm = Registry.LocalMachine.OpenSubKey(rootPath);
            CollectDisplayNames(hklm, names);
        }

        using var hkcu = Registry.CurrentUser.OpenSubKey(UninstallKeyRoots[0]);
        CollectDisplayNames(hkcu, names);

        return names;
    }

    /// <summary>
    /// A root key that could not be opened (null) adds nothing, and subkeys whose DisplayName is
    /// missing, not a string or blank are skipped.
    /// </summary>
    private static void CollectDisplayNames(RegistryKey? rootKey, List<string> names)
    {
        if (rootKey is null)
        {
            return;
        }

        foreach (var subKeyName in rootKey.GetSubKeyNames())
        {
            using var subKey = rootKey.OpenSubKey(subKeyName);
            if (subKey?.GetValue("DisplayName") is string displayName && !string.IsNullOrWhiteSpace(displayName))
            {
                names.Add(displayName);
            }
        }
    }

    public static ExeCheckResult Check(string exeFilePath, IReadOnlyList<string> installedDisplayNames)
    {
        var productName = GetProductName(exeFilePath);

        // For example, a ProductName of " AB " trims to 2 characters and yields IsLikelyInstalled
        // null, carrying the untrimmed name.
        if (string.IsNullOrWhiteSpace(productName) || productName.Trim().Length < MinimumProductNameLength)
        {
            // バージョン情報だけでは確認できない場合は判定しない
            return new ExeCheckResult(productName, null, null);
        }

        string candidate = productName.Trim();
        string? matched = FindFuzzyMatch(candidate, installedDisplayNames);
        return new ExeCheckResult(candidate, matched, matched is not null);
    }

    // Check()と同じ照合（レジストリのDisplayName一覧とのあいまい一致）を、
    // ProductNameではなく「ファイル名から推測したソフト名」に対して行う。
    public static ExeCheckResult CheckByFileName(string fileName, IReadOnlyList<string> installedDisplayNames)
    {
        string? guessedName = GuessProductNameFromFileName(fileName);

        // ProductNameより厳しめの基準を使う（MinimumGuessedNameLength参照）。短すぎる推測名は判定しない。
        if (guessedName is null || guessedName.Length < MinimumGuessedNameLength)
        {
            return new ExeCheckResult(guessedName, null, null);
        }

        string? matched = FindFuzzyMatch(guessedName, installedDisplayNames);
        return new ExeCheckResult(guessedName, matched, matched is not null);
    }

    // どちらか一方がもう一方を含んでいれば一致とみなす（大文字小文字は区別しない）。
    internal static string? FindFuzzyMatch(string candidate, IReadOnlyList<string> installedDisplayNames)
    {
        // Returns the first name in list order. The reverse test lets a longer candidate such as
        // "Foo Bar Tool" match the display name "Foo Bar". The callers' minimum lengths keep very
        // short candidates from matching almost anything.
        return installedDisplayNames.FirstOrDefault(displayName =>
            displayName.Contains(candidate, StringComparison.OrdinalIgnoreCase)
            || candidate.Contains(displayName, StringComparison.OrdinalIgnoreCase));
    }

    // ファイル名に含まれるインストーラーらしさを示すキーワード。
    internal static readonly string[] InstallerKeywords = ["installer", "install", "setup", "インストール"];

    // ファイル名からキーワードを除いた、ソフト名らしきテキストを作る。
    internal static string? GuessProductNameFromFileName(string fileName)
    {
        // Example: "My_App-Setup.exe" becomes "My_App-Setup", then "My_App- " after "setup" is
        // replaced, then "My App". "installer" is listed before "install", so "Installer" is
        // removed whole instead of leaving "er".
        string withoutExtension = Path.GetFileNameWithoutExtension(fileName);

        foreach (var keyword in InstallerKeywords)
        {
            // キーワードはRegex.Escapeでリテラルとして扱う。
            withoutExtension = Regex.Replace(
                withoutExtension,
                Regex.Escape(keyword),
                " ",
                RegexOptions.IgnoreCase);
        }

        // 区切り文字をスペースへ寄せてから、前後の空白を整える。
        string collapsed = Regex.Replace(withoutExtension, @"[\s_\-]+", " ").Trim();
        return string.IsNullOrWhiteSpace(collapsed) ? null : collapsed;
    }

    // ProductNameが空ならFileDescriptionを使う。
    private static string? GetProductName(string exeFilePath)
    {
        var versionInfo = FileVersionInfo.GetVersionInfo(exeFilePath);
        // May still return null or blank when both fields are empty; Check then reports the file
        // as not judgeable.
        return string.IsNullOrWhiteSpace(versionInfo.ProductName) ? versionInfo.FileDescription : versionInfo.ProductName;
    }
}
