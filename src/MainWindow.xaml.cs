/*
 * Shows a window that scans a chosen folder for installer files, lists the results in a grid, and
 * moves the ticked ones to the recycle bin. The constructor restores language and target folder
 * from AppSettingsStore, and SaveSettings writes them back whenever either changes. Rows live in
 * _candidates, which the grid is bound to. Its CollectionChanged handler hooks each added row's
 * PropertyChanged, so ticking or unticking any row, or adding or removing rows, recomputes the
 * size summary. Localized text is pushed into the named XAML controls by ApplyLocalizedText and is
 * pushed again after a language switch.
 */
using InstallerSweeper.Models;
using InstallerSweeper.Services;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace InstallerSweeper;

public partial class MainWindow : Window
{
    /// <summary>
    /// The grid's item source; rows should only be added or removed through this collection so the
    /// CollectionChanged handler can hook or unhook each one.
    /// </summary>
    private readonly ObservableCollection<InstallerCandidate> _candidates = [];
    /// <summary>
    /// Folder used by every scan; it changes only here at startup and in the folder dialog, and
    /// each change is persisted.
    /// </summary>
    private string _targetFolderPath;
    /// <summary>
    /// Replaced, never mutated, by SaveSettings through a record 'with' copy.
    /// </summary>
    private AppSettings _currentSettings;

    public MainWindow()
    {
        InitializeComponent();
        CandidatesGrid.ItemsSource = _candidates;
        // Attached before any row exists so every later Add is hooked; the summary is recomputed
        // after any change, including removals after a recycle-bin move.
        _candidates.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is not null)
            {
                foreach (InstallerCandidate candidate in e.NewItems)
                {
                    candidate.PropertyChanged += Candidate_PropertyChanged;
                }
            }

            if (e.OldItems is not null)
            {
                foreach (InstallerCandidate candidate in e.OldItems)
                {
                    candidate.PropertyChanged -= Candidate_PropertyChanged;
                }
            }

            UpdateSelectionSummary();
        };

        // A null saved language leaves Strings.Current as it already is; the language must be set
        // before ApplyLocalizedText below so the first texts shown are already in it.
        _currentSettings = AppSettingsStore.Load();
        string? savedLanguageCode = _currentSettings.Language;
        Strings.Current = savedLanguageCode is not null ? Strings.ParseCode(savedLanguageCode) : Strings.Current;

        // 保存されていたパスがもはや存在しない場合は Downloads にフォールバックする
        string? savedPath = _currentSettings.TargetFolderPath;
        _targetFolderPath = savedPath is not null && Directory.Exists(savedPath)
            ? savedPath
            : KnownFolders.GetDownloadsPath();
        this.TargetFolderText.Text = _targetFolderPath;

        // Runs after the language is chosen so the menu check marks and texts agree with it.
        UpdateLanguageMenuCheckState();
        ApplyLocalizedText();
    }

    /// <summary>
    /// ラジオボタン相当のメニュー項目の IsChecked を、現在の選択言語に同期する。
    /// </summary>
    private void UpdateLanguageMenuCheckState()
    {
        this.LanguageJapaneseMenuItem.IsChecked = Strings.Current == AppLanguage.Japanese;
        this.LanguageEnglishMenuItem.IsChecked = Strings.Current == AppLanguage.English;
    }

    /// <summary>
    /// XAML に直接書かれている UI 文言を、現在の選択言語で再取得して表示し直す。
    /// </summary>
    private void ApplyLocalizedText()
    {
        // Every localized caption is reassigned here because the XAML values are not re-read on a
        // language switch.
        this.Title = Strings.WindowTitle;

        this.LanguageMenu.Header = Strings.LanguageMenuHeader;
        this.LanguageJapaneseMenuItem.Header = Strings.LanguageNameJapanese;
        this.LanguageEnglishMenuItem.Header = Strings.LanguageNameEnglish;
        this.HelpMenu.Header = Strings.HelpMenuHeader;
        this.AboutMenuItem.Header = Strings.AboutMenuHeader;
        this.ThirdPartyNoticesMenuItem.Header = Strings.ThirdPartyNoticesMenuHeader;

        this.TargetFolderLabelText.Text = Strings.TargetFolderLabel;
        this.SelectFolderButton.Content = Strings.BrowseButton;
        this.ScanButton.Content = Strings.ScanButton;

        this.SelectAllCheckBox.Content = Strings.DeleteColumnHeader;
        this.FileNameColumn.Header = Strings.FileNameColumnHeader;
        this.SizeColumn.Header = Strings.SizeColumnHeader;
        this.LastWriteTimeColumn.Header = Strings.LastWriteTimeColumnHeader;
        this.IsInstallerColumn.Header = Strings.IsInstallerColumnHeader;
        this.InstallStatusColumn.Header = Strings.InstallStatusColumnHeader;
        this.ReasonColumn.Header = Strings.ReasonColumnHeader;

        this.MoveToRecycleBinButton.Content = Strings.MoveToRecycleBinButton;
        // The summary line is localized too, so it is rebuilt along with the captions.
        UpdateSelectionSummary();
    }

    /// <summary>
    /// 言語切替・対象フォルダ変更の度に設定ファイルへ反映する。保存失敗 (IOException)
    /// でアプリ内の動作を止めない。
    /// </summary>
    private void SaveSettings()
    {
        // The 'with' copy keeps any other settings properties and overwrites only the folder and
        // the language code.
        _currentSettings = _currentSettings with
        {
            TargetFolderPath = _targetFolderPath,
            Language = Strings.ToCode(Strings.Current),
        };

        // Only IOException is caught here; any other exception thrown by Save reaches the caller.
        try
        {
            AppSettingsStore.Save(_currentSettings);
        }
        catch (IOException)
        {
            // 設定保存に失敗してもアプリケーションは継続する。
        }
    }

    private void LanguageMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks from anything that is not a MenuItem whose Tag holds a string language
        // code.
        if (sender is not MenuItem { Tag: string languageCode })
        {
            return;
        }

        AppLanguage selected = Strings.ParseCode(languageCode);
        // Picking the language already in use returns early, so nothing is saved or rescanned.
        if (selected == Strings.Current)
        {
            return;
        }

        Strings.Current = selected;
        UpdateLanguageMenuCheckState();
        ApplyLocalizedText();
        SaveSettings();

        // スキャン結果表示中なら、同じ結果を選択言語で再表示する。
        if (_candidates.Count > 0)
        {
            // Replaces the rows with a fresh scan of the same folder, so the grid shows whatever
            // the folder holds now and any ticks are cleared.
            RunScan();
        }
    }

    private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string version = assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        string copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;

        MessageBox.Show(this, Strings.AboutMessage(version, copyright),
            Strings.AboutMenuHeader, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ThirdPartyNoticesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Setting Owner ties the dialog to this window; ShowDialog blocks until it is closed.
        var window = new ThirdPartyNoticesWindow
        {
            Owner = this,
        };
        window.ShowDialog();
    }

    private void SelectFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // If the current folder has vanished since it was chosen, the dialog opens in Downloads
        // instead.
        var dialog = new OpenFolderDialog
        {
            Title = Strings.SelectFolderDialogTitle,
            InitialDirectory = Directory.Exists(_targetFolderPath) ? _targetFolderPath : KnownFolders.GetDownloadsPath(),
        };

        // ShowDialog returns bool?, so a cancel and a closed dialog both count as not true and
        // leave the folder unchanged.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // A new folder does not trigger a scan; the grid keeps the old rows until Scan is pressed.
        _targetFolderPath = dialog.FolderName;
        this.TargetFolderText.Text = _targetFolderPath;
        SaveSettings();
    }

    private void Candidate_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection changes affect the total, so other property changes are ignored.
        if (e.PropertyName == nameof(InstallerCandidate.IsSelected))
        {
            UpdateSelectionSummary();
        }
    }

    private void ScanButton_Click(object sender, RoutedEventArgs e)
    {
        RunScan();
    }

    private void RunScan()
    {
        // The button is turned back on in the finally block whether the scan succeeds or fails.
        this.ScanButton.IsEnabled = false;
        this.StatusText.Text = Strings.ScanningStatus;

        try
        {
            // Scanning before Clear means a throwing scan leaves the previous rows in place.
            var candidates = InstallerScanner.Scan(_targetFolderPath);
            // Each Clear and Add raises CollectionChanged, which recomputes the summary every
            // time.
            _candidates.Clear();
            foreach (InstallerCandidate candidate in candidates)
            {
                _candidates.Add(candidate);
            }

            // For example, 3 hits in the folder give CandidatesFound(3, folder); 0 hits give the
            // "none found" text.
            this.StatusText.Text = candidates.Count == 0
                ? Strings.NoCandidatesFound(_targetFolderPath)
                : Strings.CandidatesFound(candidates.Count, _targetFolderPath);

            // An IOException while logging is swallowed, but any other logging exception reaches
            // the outer catch and shows the scan error even though the rows are already filled.
            try
            {
                ScanLogger.LogScanResult(_targetFolderPath, candidates);
            }
            catch (IOException)
            {
                // ログ出力に失敗してもスキャン結果の表示は継続する。
            }
        }
        catch (Exception ex)
        {
            this.StatusText.Text = Strings.ScanErrorStatus;
            MessageBox.Show(this, ex.Message, Strings.ScanErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            this.ScanButton.IsEnabled = true;
        }
    }

    private void SelectAllCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // A null (indeterminate) IsChecked counts as unchecked, so every row is cleared.
        bool isChecked = this.SelectAllCheckBox.IsChecked == true;
        foreach (InstallerCandidate candidate in _candidates)
        {
            // Each changed row raises IsSelected, which Candidate_PropertyChanged turns into a
            // summary update.
            candidate.IsSelected = isChecked;
        }
    }

    private void UpdateSelectionSummary()
    {
        // The total is recomputed from scratch each time, e.g. ticked rows of 100 and 250 bytes
        // give 350 bytes formatted by FormatSize.
        List<InstallerCandidate> selected = _candidates.Where(c => c.IsSelected).ToList();
        long totalBytes = selected.Sum(c => c.SizeBytes);
        this.TotalSizeText.Text = Strings.TotalSizeSummary(InstallerCandidate.FormatSize(totalBytes), selected.Count);
        // The move button is usable only while at least one row is ticked.
        this.MoveToRecycleBinButton.IsEnabled = selected.Count > 0;
    }

    private void MoveToRecycleBinButton_Click(object sender, RoutedEventArgs e)
    {
        // The list is a snapshot, so rows can be removed from _candidates inside the loop below
        // without changing the sequence being iterated.
        List<InstallerCandidate> selected = _candidates.Where(c => c.IsSelected).ToList();
        if (selected.Count == 0)
        {
            return;
        }

        long totalBytes = selected.Sum(c => c.SizeBytes);
        MessageBoxResult result = MessageBox.Show(this,
            Strings.ConfirmMoveToRecycleBinMessage(selected.Count, InstallerCandidate.FormatSize(totalBytes)),
            Strings.ConfirmMoveToRecycleBinTitle,
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);

        // Only OK proceeds; Cancel or closing the box leaves every file where it is.
        if (result != MessageBoxResult.OK)
        {
            return;
        }

        // Each file's failure is recorded and the loop moves on, so one error does not stop the
        // rest.
        var failures = new List<string>();
        foreach (InstallerCandidate candidate in selected)
        {
            try
            {
                RecycleBinHelper.MoveToRecycleBin(candidate.FullPath);
                // A row is removed only after its move succeeded, so files that failed stay
                // listed.
                _candidates.Remove(candidate);
            }
            catch (Exception ex)
            {
                failures.Add($"{candidate.FileName}: {ex.Message}");
            }
        }

        if (failures.Count > 0)
        {
            MessageBox.Show(this, Strings.PartialFailureMessage(string.Join("\n", failures)),
                Strings.PartialFailureTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // The moved count is the number selected minus the failures, e.g. 5 selected with 2
        // failures reports 3.
        this.StatusText.Text = Strings.MovedToRecycleBinStatus(selected.Count - failures.Count);
    }
}
