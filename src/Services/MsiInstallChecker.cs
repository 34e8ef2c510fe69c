/*
 * Decides whether the product inside an .msi file is installed here by opening the package through
 * msi.dll and reading its GUID properties. A ProductCode hit in the Uninstall registry keys
 * settles it; on a miss, the UpgradeCode is handed to Windows Installer to find an installed
 * sibling version, and the same registry lookup is then reused only to fetch that sibling's
 * display name. The package handle stays open for the whole check and is released in finally.
 * IsInstalled comes back null only when the file cannot be opened or its ProductCode cannot be
 * read.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text;

namespace InstallerSweeper.Services;

/// <summary>
/// MsiInstallChecker.Check() の戻り値。
/// </summary>
public readonly record struct MsiCheckResult(
    string? ProductCode,
    string? UpgradeCode,
    bool? IsInstalled,     // true=インストール済み / false=未インストール / null=判定不能
    string? MatchedDisplayName,
    string Detail);

/// <summary>
/// .msiファイルのインストール状態判定。
///
/// 【このクラスの役割】
/// msi.dllのP/Invokeでファイルを読み取り、Windows Installerの「製品を一意に示すGUID」
/// (ProductCode)と、同じ製品系列の全バージョンを括る識別子「アップグレードコード」
/// (UpgradeCode)だけを取り出す。
///
/// 【EXE判定(ExeInstallChecker)との違い】
/// EXE判定は製品名の文字列照合。MSIにはProductCodeというWindowsが保証する一意識別子があるため、
/// ファイル名や表記ゆれに依存しない確実な判定ができる。
///
/// 【判定の順序】
/// 1. MsiOpenPackageEx→ProductCode：HKLM(ネイティブ/WOW6432Node)とHKCUのUninstall直下キー名で照合
/// 2. 1が外れたらUpgradeCode：MsiEnumRelatedProductsで同一系列の他バージョンを照合
/// 製品名での照合はしない。
/// </summary>
public static class MsiInstallChecker
{
    // MsiOpenPackageEx にマシンの状態を無視してパッケージを開かせる指定。
    // インストール処理は行わず、プロパティの読み取りだけが目的のため。
    private const int MSIOPENPACKAGEFLAGS_IGNOREMACHINESTATE = 0x00000001;

    /// <summary>
    /// The Win32 success code that the results of MsiOpenPackageEx, MsiGetProductProperty and
    /// MsiEnumRelatedProducts are compared against.
    /// </summary>
    private const int ERROR_SUCCESS = 0;

    // ---- msi.dll P/Invoke ----
    // msi.dll はWindows Installer（msiexec）自身が使っている公開DLLで、.NETからP/Invokeで呼べる。

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiOpenPackageEx(string szPackagePath, int dwOptions, out int hProduct);

    /// <summary>
    /// pcchValueBuf carries the buffer capacity in characters on input; a value that does not fit
    /// makes the call return an error instead of success.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiGetProductProperty(
        int hProduct, string szProperty, StringBuilder lpValueBuf, ref int pcchValueBuf);

    // Openで取得したすべてのハンドルは必ずこれで解放する。忘れると msi.dll 側のリソースリークになる。
    [DllImport("msi.dll")]
    private static extern int MsiCloseHandle(int hAny);

    /// <summary>
    /// iProductIndex selects which related product to return, and lpProductBuf must hold a
    /// 38-character GUID plus its terminator.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiEnumRelatedProducts(
        string lpUpgradeCode, int dwReserved, int iProductIndex, StringBuilder lpProductBuf);

    // Uninstall\{ProductCode} がMSIで入れたアプリのレジストリキー。WOW64ビュー(32bit側)とネイティブビュー(64bit側)の両方を見る。
    private static readonly string[] UninstallKeyRoots =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
    ];

    /// <summary>
    /// Exits with a null IsInstalled before the try, so the handle is closed only when the open
    /// actually succeeded.
    /// </summary>
    public static MsiCheckResult Check(string msiFilePath)
    {
        int result = MsiOpenPackageEx(msiFilePath, MSIOPENPACKAGEFLAGS_IGNOREMACHINESTATE, out int hProduct);
        if (result != ERROR_SUCCESS)
        {
            return new MsiCheckResult(
                null, null, null, null, $"MSIファイルを開けませんでした（MsiOpenPackageEx エラーコード: {result}）");
        }

        try
        {
            // ReadProperty returns null for any failed read, which ends the check as
            // undeterminable, since no registry key name can be built.
            string? productCode = ReadProperty(hProduct, "ProductCode");
            if (productCode is null)
            {
                return new MsiCheckResult(null, null, null, null, "ProductCodeプロパティを読み取れませんでした");
            }

            // The first matching registry root wins, and its path is quoted in Detail for the scan
            // log.
            if (IsProductCodeInstalled(productCode, out string matchedKeyPath, out string? productCodeDisplayName))
            {
                return new MsiCheckResult(
                    productCode, null, true, productCodeDisplayName,
                    $"ProductCode={productCode} がレジストリ {matchedKeyPath} に存在（一致）");
            }

            // ProductCode一致が外れた時だけ、同一系列の別バージョンをたどる
            string? upgradeCode = ReadProperty(hProduct, "UpgradeCode");
            // When the package has no readable UpgradeCode, the related-product step is skipped
            // and the result falls through to not installed, with Detail showing 取得不可.
            if (upgradeCode is not null && HasRelatedInstalledProduct(upgradeCode, out string? relatedProductCode))
            {
                // 関連製品のProductCodeで表示名の取得を試みる
                string? relatedDisplayName = null;
                // A related product may be known to Windows Installer without an Uninstall key
                // under these roots; IsInstalled is still true then, but the display name stays
                // null.
                if (relatedProductCode is not null && IsProductCodeInstalled(relatedProductCode, out _, out string? displayName))
                {
                    relatedDisplayName = displayName;
                }

                return new MsiCheckResult(
                    productCode, upgradeCode, true, relatedDisplayName,
                    $"ProductCode={productCode} は不一致だが、UpgradeCode={upgradeCode} 経由で" +
                    $"関連バージョンがインストール済みと判定（MsiEnumRelatedProducts）");
            }

            return new MsiCheckResult(
                productCode, upgradeCode, false, null,
                $"ProductCode={productCode}（UpgradeCode={upgradeCode ?? "取得不可"}）は" +
                $"レジストリ・関連製品のいずれにも見つからず");
        }
        finally
        {
            // Runs on every return inside the try and on exceptions from the registry lookups.
            MsiCloseHandle(hProduct);
        }
    }

    private static string? ReadProperty(int handle, string propertyName)
    {
        // Capacity 64 fits a 38-character GUID; any property of 64 characters or more fails the
        // call, and null is returned without a retry.
        var builder = new StringBuilder(64);
        int size = builder.Capacity;
        int result = MsiGetProductProperty(handle, propertyName, builder, ref size);
        return result == ERROR_SUCCESS ? builder.ToString() : null;
    }

    private static bool IsProductCodeInstalled(
        string productCode, out string matchedKeyPath, out string? displayName)
    {
        foreach (string root in UninstallKeyRoots)
        {
            // ProductCode already includes its braces, so this names the key directly, as in
            // Uninstall\{GUID}.
            string keyPath = root + "\\" + productCode;
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(keyPath);
            if (key is not null)
            {
                matchedKeyPath = "HKLM\\" + keyPath;
                // A missing or non-string DisplayName gives null while the match still counts.
                displayName = key.GetValue("DisplayName") as string;
                return true;
            }
        }

        // per-user インストール（HKCU）
        string hkcuPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + productCode;
        // Per-user installs are looked up only under the non-WOW path.
        using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(hkcuPath))
        {
            if (key is not null)
            {
                matchedKeyPath = "HKCU\\" + hkcuPath;
                displayName = key.GetValue("DisplayName") as string;
                return true;
            }
        }

        // Both out parameters must be assigned on the miss path; the key path is empty rather than
        // null.
        matchedKeyPath = string.Empty;
        displayName = null;
        return false;
    }

    // UpgradeCode経由でインストール済み関連製品(異なるProductCodeを持つバージョン)を検出。
    private static bool HasRelatedInstalledProduct(string upgradeCode, out string? relatedProductCode)
    {
        // 39 = 38 GUID characters plus the terminating null.
        var builder = new StringBuilder(39); // GUID文字列("{xxxx-...}")は38文字
        // Only index 0 is asked for, so success means at least one related product is registered;
        // any other return code, including the end of enumeration, counts as none.
        bool found = MsiEnumRelatedProducts(upgradeCode, 0, 0, builder) == ERROR_SUCCESS;
        relatedProductCode = found ? builder.ToString() : null;
        return found;
    }
}
