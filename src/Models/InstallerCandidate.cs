/*
 * Holds one scan result for the list: file facts and judgment texts are fixed at creation, and
 * only the selection flag changes afterwards, raising PropertyChanged so a bound checkbox stays in
 * sync. Size and age text are rebuilt on every read, and the age text goes through Strings, so it
 * follows the language current at that read.
 */
using InstallerSweeper.Services;
using System.ComponentModel;

namespace InstallerSweeper.Models;

/// <summary>
/// スキャンで見つかった削除候補1件。
/// この判定は断定ではなく、ユーザーの目視確認を促すためのもの。
/// </summary>
public class InstallerCandidate : INotifyPropertyChanged
{
    public required string FullPath   { get; init; }
    public required string FileName   { get; init; }
    public required long   SizeBytes  { get; init; }
    public required DateTime LastWriteTime { get; init; }

    // 判定理由（1行の短い文字列。一覧の理由列に表示）。
    public required string Reason { get; init; }

    /// <summary>インストーラー列に表示する判定マーク。</summary>
    public required string IsInstallerMark { get; init; }

    /// <summary>インストール済みかどうかの確認結果。</summary>
    public required string InstallStatus { get; init; }

    /// <summary>判定根拠の詳細（診断ログ用。UIには表示しない）。</summary>
    public required string Diagnostic { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Returning early on an equal value keeps a binding that writes back the same value
            // from raising a notification for nothing.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
    private bool _isSelected;

    public string SizeDisplay => FormatSize(SizeBytes);

    public string LastWriteTimeDisplay
    {
        get
        {
            // Whole days, truncated toward zero and recomputed from DateTime.Now on each read: 3.9
            // days old shows 3, and a timestamp in the future gives 0 or a negative count.
            int ageDays = (int)(DateTime.Now - LastWriteTime).TotalDays;
            return Strings.LastWriteTimeWithAge(LastWriteTime, ageDays);
        }
    }

    public static string FormatSize(long bytes)
    {
        double size = bytes;
        string[] units = ["B", "KB", "MB", "GB"];
        int unitIndex = 0;
        // Divides by 1024 until below 1024 or already at GB, so bigger sizes stay in GB: 1536
        // gives 1.5 KB, and 5 TB gives 5120 GB.
        while (size >= 1024 && unitIndex < units.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }

        // "0.##" keeps at most two decimals and drops trailing zeros, so 1048576 bytes prints as
        // "1 MB".
        return $"{size:0.##} {units[unitIndex]}";
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
