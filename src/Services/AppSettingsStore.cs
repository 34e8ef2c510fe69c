/*
 * Stores AppSettings as JSON in one file under the user's local application data folder, or at a
 * path the caller passes in. Load returns empty settings when the file is missing, unreadable with
 * an IOException or not valid JSON. Save creates the folder if needed, overwrites the file and
 * lets any error reach the caller.
 */
using System.IO;
using System.Text.Json;

namespace InstallerSweeper.Services;

/// <summary>
/// 設定ファイルの読み書き。
/// 保存先: %LOCALAPPDATA%\InstallerSweeper\settings.json
/// </summary>
public static class AppSettingsStore
{
    /// <summary>
    /// Computed once when the class is first used.
    /// </summary>
    private static readonly string DefaultFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "InstallerSweeper",
        "settings.json");

    /// <summary>
    /// 設定ファイルを読み込む。読み込みに失敗した場合は既定値 (全項目 null) を返す。
    /// </summary>
    public static AppSettings Load(string? filePath = null)
    {
        filePath ??= DefaultFilePath;

        if (!File.Exists(filePath))
        {
            return new AppSettings();
        }

        try
        {
            string json = File.ReadAllText(filePath);
            // A file holding the JSON literal null deserializes to null, which is also replaced by
            // empty settings.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // 設定ファイルの壊れ・アクセス失敗は無視して既定値で起動を継続する。
            return new AppSettings();
        }
    }

    /// <summary>
    /// 設定ファイルを保存する。保存先のディレクトリがなければ作成する。
    /// </summary>
    public static void Save(AppSettings settings, string? filePath = null)
    {
        filePath ??= DefaultFilePath;

        // The '!' relies on the path having a directory part, which holds for the default path.
        string directory = Path.GetDirectoryName(filePath)!;
        Directory.CreateDirectory(directory);

        string json = JsonSerializer.Serialize(settings);
        File.WriteAllText(filePath, json);
    }
}
