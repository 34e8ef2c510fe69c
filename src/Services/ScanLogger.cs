/*
 * Appends one block per scan to scan.log under the user's local application data: a header with
 * the time, folder and candidate count, then three indented lines per candidate with name, size,
 * modified time, reason and the diagnostic text that the UI does not show.
 */
using InstallerSweeper.Models;
using System.IO;

namespace InstallerSweeper.Services;

/// <summary>
/// スキャン結果を診断ログファイルに記録する。
/// 判定精度の検証用に、各候補の判定理由と判定根拠を追記する。
/// </summary>
public static class ScanLogger
{
    private static readonly string LogFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "InstallerSweeper", "logs", "scan.log");

    public static void LogScanResult(string downloadsPath, IReadOnlyList<InstallerCandidate> candidates)
    {
        // Makes sure the logs folder exists before appending; nothing happens if it is already
        // there.
        Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);

        var lines = new List<string>
        {
            $"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} スキャン実行: {downloadsPath}（{candidates.Count} 件）==="
        };

        foreach (var candidate in candidates)
        {
            lines.Add($"  {candidate.FileName} | {candidate.SizeDisplay} | " +
                      $"更新日 {candidate.LastWriteTime:yyyy-MM-dd HH:mm}");
            lines.Add($"    判定理由: {candidate.Reason}");
            lines.Add($"    判定根拠: {candidate.Diagnostic}");
        }

        // Creates scan.log on the first write and otherwise adds to its end, so earlier scans are
        // kept.
        File.AppendAllLines(LogFilePath, lines);
    }
}
