/*
 * Serves every user-facing text in Japanese or English. Each property or method passes both
 * variants to T, which picks one from the static Current language on every call, so text already
 * shown does not change until it is read again. Current starts from the UI culture and can be
 * stored and restored through ParseCode and ToCode as a two-letter code. A few names (the title,
 * language names) are the same in both languages.
 */
using System.Globalization;

namespace InstallerSweeper.Services;

/// <summary>
/// T treats any value other than Japanese as English.
/// </summary>
public enum AppLanguage
{
    Japanese,
    English,
}

/// <summary>
/// UI文言（日本語/英語）。
///
/// 【なぜ静的クラスで持つのか】
/// 数が少なく、言語切替は「ウィンドウを開いた時点の言語で抱え込み、
/// 切替時はそのウィンドウごと作り直す」方式で済むため、リソースDLL化や
/// 動的バインドは不要。Current を切り替えてから新しいウィンドウを開けば
/// 即反映される。
/// </summary>
public static class Strings
{
    /// <summary>
    /// Set once at type initialization from CurrentUICulture; later changes to the thread culture
    /// do not update it, only assignment does.
    /// </summary>
    public static AppLanguage Current { get; set; } = DetectDefaultLanguage(CultureInfo.CurrentUICulture);

    /// <summary>
    /// Any culture whose two-letter name is not "ja", including the invariant culture's "iv", falls
    /// back to English.
    /// </summary>
    internal static AppLanguage DetectDefaultLanguage(CultureInfo culture) =>
        culture.TwoLetterISOLanguageName == "ja" ? AppLanguage.Japanese : AppLanguage.English;

    /// <summary>
    /// Only an exact "ja" selects Japanese; null, empty, "JA" or any other code yields English.
    /// </summary>
    public static AppLanguage ParseCode(string? code) =>
        code == "ja" ? AppLanguage.Japanese : AppLanguage.English;

    /// <summary>
    /// Extension method that inverts ParseCode, so a saved code read back gives the same language.
    /// </summary>
    public static string ToCode(this AppLanguage language) =>
        language == AppLanguage.Japanese ? "ja" : "en";

    /// <summary>
    /// Both arguments are evaluated before the choice, so interpolated variants are formatted in
    /// both languages even though one is discarded.
    /// </summary>
    private static string T(string ja, string en) => Current == AppLanguage.Japanese ? ja : en;

    // MainWindow の見出し・ボタン
    public static string WindowTitle => "Installer Sweeper";

    public static string TargetFolderLabel => T("対象フォルダ:", "Target folder:");
    public static string BrowseButton => T("参照...", "Browse...");
    public static string ScanButton => T("スキャン", "Scan");
    public static string DeleteColumnHeader => T("削除", "Delete");
    public static string FileNameColumnHeader => T("ファイル名", "File name");
    public static string SizeColumnHeader => T("サイズ", "Size");
    public static string LastWriteTimeColumnHeader => T("更新日", "Modified");
    public static string IsInstallerColumnHeader => T("インストーラー", "Installer");
    public static string InstallStatusColumnHeader => T("インストール済み", "Installed");
    public static string ReasonColumnHeader => T("判定理由", "Reason");
    public static string MoveToRecycleBinButton => T("選択したものをゴミ箱へ移動", "Move selected to Recycle Bin");
    public static string SelectFolderDialogTitle => T("スキャン対象フォルダを選択", "Select folder to scan");

    // 言語メニュー
    public static string LanguageNameJapanese => "日本語";
    public static string LanguageNameEnglish => "English";
    public static string LanguageMenuHeader => T("言語", "Language");

    // ヘルプメニュー
    public static string HelpMenuHeader => T("ヘルプ", "Help");
    public static string AboutMenuHeader => T("バージョン情報", "About");
    public static string ThirdPartyNoticesMenuHeader => T("サードパーティ ライセンス", "Third-party licenses");
    public static string ThirdPartyNoticesWindowTitle => T("サードパーティ ライセンス", "Third-party licenses");
    public static string ThirdPartyNoticesLoadError =>
        T("サードパーティ ライセンス情報の読み込みに失敗しました", "Failed to load third-party license information");
    public static string CloseButton => T("閉じる", "Close");
    /// <summary>
    /// WindowTitle is not translated, so only the version label differs between languages.
    /// </summary>
    public static string AboutMessage(string version, string copyright) =>
        T($"{WindowTitle}\nバージョン {version}\n{copyright}", $"{WindowTitle}\nVersion {version}\n{copyright}");

    // MainWindow 固有
    public static string ScanningStatus => T("スキャン中...", "Scanning...");
    public static string ScanErrorStatus => T("スキャン中にエラーが発生しました", "An error occurred during scanning");
    public static string ScanErrorTitle => T("スキャンエラー", "Scan error");
    public static string ConfirmMoveToRecycleBinTitle => T("ゴミ箱へ移動の確認", "Confirm move to Recycle Bin");
    public static string PartialFailureTitle => T("一部失敗", "Some items failed");

    public static string NoCandidatesFound(string folderPath) =>
        T($"候補は見つかりませんでした（{folderPath}）", $"No candidates found ({folderPath})");

    public static string CandidatesFound(int count, string folderPath) =>
        T($"{count} 件の候補が見つかりました（{folderPath}）", $"Found {count} candidate(s) ({folderPath})");

    /// <summary>
    /// sizeDisplay arrives preformatted, for example from InstallerCandidate.FormatSize, and is
    /// inserted unchanged.
    /// </summary>
    public static string TotalSizeSummary(string sizeDisplay, int count) =>
        T($"選択中の合計サイズ: {sizeDisplay}（{count} 件）", $"Total selected size: {sizeDisplay} ({count} item(s))");

    /// <summary>
    /// count and sizeDisplay are inserted as given; the English "(s)" covers both singular and
    /// plural.
    /// </summary>
    public static string ConfirmMoveToRecycleBinMessage(int count, string sizeDisplay) =>
        T($"{count} 件（合計 {sizeDisplay}）をゴミ箱へ移動します。よろしいですか？",
          $"Move {count} item(s) (total {sizeDisplay}) to the Recycle Bin. Are you sure?");

    /// <summary>
    /// failureList is appended after a blank line as-is, so its line breaks are kept.
    /// </summary>
    public static string PartialFailureMessage(string failureList) =>
        T("以下のファイルはゴミ箱へ移動できませんでした:\n\n" + failureList,
          "The following files could not be moved to the Recycle Bin:\n\n" + failureList);

    public static string MovedToRecycleBinStatus(int movedCount) =>
        T($"{movedCount} 件をゴミ箱へ移動しました", $"Moved {movedCount} item(s) to the Recycle Bin");

    // 判定理由
    public static string KindZipArchive => T("ZIPアーカイブ", "ZIP archive");
    public static string KindIsoImage => T("ISOイメージ", "ISO image");
    public static string GenericSoftwareName => T("同一ソフトウェア", "the same software");

    /// <summary>
    /// kind is inserted verbatim, so it should come from KindZipArchive or KindIsoImage read in the
    /// same language.
    /// </summary>
    public static string CautiousReason(string kind) =>
        T(kind + "のため中身がインストーラーか、使用済みかどうか判断できません",
          "Cannot determine whether the contents of this " + kind + " are an installer, or already used");

    /// <summary>
    /// Both variants are built here and T only picks one of them.
    /// </summary>
    public static string ContainerEntriesDetectedNoMatch(string containerLabel, int count)
    {
        string ja = $"{containerLabel}内に.exe/.msiを{count}件検出しましたが、インストール済みとの一致は確認できませんでした";
        // The English noun follows count: 1 gives "entry", while 0, 2 and above give "entries".
        string en = $"Detected {count} .exe/.msi entr{(count == 1 ? "y" : "ies")} inside the {containerLabel}, " +
                    "but none matched an installed program";
        return T(ja, en);
    }

    /// <summary>
    /// containerLabel, entryName and matchedName are inserted in a different order in each language
    /// to keep the grammar natural.
    /// </summary>
    public static string ContainerEntryInstalled(string containerLabel, string entryName, string matchedName) =>
        T($"{containerLabel}内の\"{entryName}\"が示す{matchedName}がインストール済み",
          $"{matchedName}, indicated by \"{entryName}\" inside the {containerLabel}, is installed");

    public static string MsiInstalled(string matchedName) =>
        T(matchedName + "がインストール済み", matchedName + " is installed");

    public static string NotCurrentlyInstalled =>
        T("現在このPCにインストールされていません(まだ使う可能性があります)",
          "Not currently installed on this PC (may still be used later)");

    public static string InstallStatusUnknown => T("インストール状態を確認できませんでした", "Could not determine the install status");

    /// <summary>
    /// Without an installer keyword, the same installed verdict gets a caution suffix, because a
    /// matched name alone may point to an ordinary program.
    /// </summary>
    public static string ExeInstalled(string matchedName, bool hasInstallerKeyword) =>
        hasInstallerKeyword
            ? T(matchedName + "がインストール済み", matchedName + " is installed")
            : T(matchedName + "がインストール済み（一般的な実行ファイルの可能性があります）",
                matchedName + " is installed (this may be a general-purpose executable)");

    /// <summary>
    /// Worded as not confirmed, unlike InstallStatusUnknown, which says the status could not be
    /// determined at all.
    /// </summary>
    public static string InstallStatusUnconfirmed =>
        T("インストール済みかどうかは確認できていません", "Could not confirm whether this is installed");

    /// <summary>
    /// Pairs with ExeInstalled's false branch, which carries the same caution for an executable
    /// that did match an installed program.
    /// </summary>
    public static string CautiousExeReason =>
        T("ファイル名にインストーラーを示す語句がなく、一般的な実行ファイルの可能性があります",
          "The file name has no installer-related keywords; this may be a general-purpose executable");

    /// <summary>
    /// resultCode is the raw SHFileOperation return value, or ERROR_CANCELLED (1223) for a declined
    /// permanent delete, shown in decimal.
    /// </summary>
    public static string RecycleBinMoveFailed(int resultCode) =>
        T($"ゴミ箱への移動に失敗しました (コード: {resultCode})", $"Failed to move to the Recycle Bin (code: {resultCode})");

    /// <summary>最終更新日の表示用文字列（「2026/05/26（3日前）」/「2026/05/26 (3 days ago)」）。</summary>
    public static string LastWriteTimeWithAge(DateTime lastWriteTime, int ageDays) =>
        T($"{lastWriteTime:yyyy/MM/dd}（{ageDays}日前）", $"{lastWriteTime:yyyy/MM/dd} ({ageDays} days ago)");
}
