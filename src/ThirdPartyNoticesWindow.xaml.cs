/*
 * Shows the bundled third-party notices in a dialog. Its title and close button follow the current
 * language, while the notice text is the embedded resource read verbatim. If the resource is
 * absent, a localized load-error message is shown instead.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using InstallerSweeper.Services;

namespace InstallerSweeper;

public partial class ThirdPartyNoticesWindow : Window
{
    public ThirdPartyNoticesWindow()
    {
        InitializeComponent();
        this.Title = Strings.ThirdPartyNoticesWindowTitle;
        this.CloseButton.Content = Strings.CloseButton;
        this.NoticesTextBox.Text = LoadNotices();
    }

    /// <summary>
    /// 組み込みリソースから ThirdPartyNotices.md を読み込む。本文自体はフォーマットを
    /// 変えるとライセンス条項の原文改変になり得るため表示用に整形せず原文のままにするが、
    /// リソースの読み込み失敗メッセージだけは表示言語に合わせる。
    /// </summary>
    private static string LoadNotices()
    {
        using Stream? stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("ThirdPartyNotices.md");
        // GetManifestResourceStream returns null when no resource has exactly this name, which
        // gives the localized error text.
        if (stream is null)
        {
            return Strings.ThirdPartyNoticesLoadError;
        }

        using var reader = new StreamReader(stream);
        // The whole resource is read into one string; StreamReader decodes it as UTF-8 unless a
        // byte-order mark says otherwise.
        return reader.ReadToEnd();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
