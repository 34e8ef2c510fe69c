/*
 * Lists the display names of app packages registered for the current user by reading one HKCU
 * registry key and the DisplayName value of each subkey under it. A missing key gives an empty
 * list. Names that are blank or start with "@{" or "ms-resource:" are left out, and duplicates are
 * kept.
 */
using Microsoft.Win32;

namespace InstallerSweeper.Services;

/// <summary>
/// Windows ストア (Appx/MSIX) で導入済みのアプリパッケージを、現在のユーザーの
/// Appx パッケージ登録情報から表示名の一覧として取得する。
/// </summary>
public static class AppxInstallChecker
{
    // 現在のユーザーにインストール済みの Appx パッケージ情報。
    // 現在のユーザーの Classes 配下 (HKCU 側) を直接読む。
    private const string PackagesKeyPath =
        @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    /// <summary>
    /// 現在のユーザーにインストール済みの Appx パッケージの表示名一覧を取得する。
    /// 未解決のリソース参照 ("@{" / "ms-resource:" で始まる値) は除外する。
    /// </summary>
    public static IReadOnlyList<string> GetInstalledDisplayNames()
    {
        var names = new List<string>();

        using RegistryKey? packagesKey = Registry.CurrentUser.OpenSubKey(PackagesKeyPath);
        if (packagesKey is null)
        {
            return names;
        }

        // A subkey that cannot be opened, or has no string DisplayName, gives null and is skipped.
        foreach (string subKeyName in packagesKey.GetSubKeyNames())
        {
            using RegistryKey? packageKey = packagesKey.OpenSubKey(subKeyName);
            string? displayName = packageKey?.GetValue("DisplayName") as string;

            // The null test comes before the string checks; IsNullOrWhiteSpace also drops empty
            // and space-only names.
            if (displayName is not null && !string.IsNullOrWhiteSpace(displayName)
                && !displayName.StartsWith("@{", StringComparison.Ordinal)
                && !displayName.StartsWith("ms-resource:", StringComparison.Ordinal))
            {
                names.Add(displayName);
            }
        }

        return names;
    }
}
