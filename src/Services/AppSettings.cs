namespace InstallerSweeper.Services;

/// <summary>
/// アプリ全体の永続設定。
/// </summary>
public record AppSettings
{
    /// <summary>最後に選択した対象フォルダのパス。</summary>
    public string? TargetFolderPath { get; init; }

    /// <summary>最後に選択した言語。"ja" / "en" / null (未設定)。</summary>
    public string? Language { get; init; }
}
