/*
 * Collects recording settings from the user and exposes them through read-only properties once
 * they pass validation: the output format, frames per second, an optional time limit and the
 * output base path. Labels are localized once, at construction, according to
 * MainWindow.IsFrenchUiStatic. Browse fills the path box from a save dialog. Start_Click checks
 * the path, then the fps, then the duration. The first failure shows an error and keeps the window
 * open, and success copies the values into the properties and sets DialogResult. Callers should
 * read the properties only after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace TextObserver.Wpf.Capture;

/// <summary>
/// A dialog window to configure sequence recording.
/// </summary>
public partial class RecordSequenceDialog : Window
{
    /// <summary>The selected format (PNG or GIF).</summary>
    public SequenceImageFormat SelectedFormat { get; private set; }

    /// <summary>The framerate per second to record.</summary>
    public double Fps { get; private set; } = 10.0;

    /// <summary>The maximum duration of the recording, or null for unlimited.</summary>
    public TimeSpan? MaxDuration { get; private set; }

    /// <summary>The selected output file base path.</summary>
    public string OutputBasePath { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="RecordSequenceDialog"/> class.
    /// </summary>
    public RecordSequenceDialog()
    {
        InitializeComponent();
        // The language is picked once here, so every label below is set from the same choice.
        ApplyLanguage(MainWindow.IsFrenchUiStatic() ? Strings.LangFr : Strings.LangEn);
    }

    private void ApplyLanguage(string lang)
    {
        bool isFr = lang == Strings.LangFr;
        Title = isFr ? Strings.RecordSequenceFr : Strings.RecordSequenceEn;
        HeaderLabel.Text = isFr ? Strings.RecordSequenceConfigFr : Strings.RecordSequenceConfigEn;
        FormatLabel.Text = isFr ? Strings.RecordSequenceFormatFr : Strings.RecordSequenceFormatEn;
        PngSequenceRadio.Content = isFr ? Strings.RecordSequencePngFr : Strings.RecordSequencePngEn;
        GifRadio.Content = isFr ? Strings.RecordSequenceGifFr : Strings.RecordSequenceGifEn;
        FpsLabel.Text = isFr ? Strings.RecordSequenceFpsFr : Strings.RecordSequenceFpsEn;
        DurationLabel.Text = isFr ? Strings.RecordSequenceDurationFr : Strings.RecordSequenceDurationEn;
        UnlimitedCheckBox.Content = isFr ? Strings.RecordSequenceUnlimitedFr : Strings.RecordSequenceUnlimitedEn;
        OutputPathLabel.Text = isFr ? Strings.RecordSequenceOutputPathFr : Strings.RecordSequenceOutputPathEn;
        BrowseButton.Content = isFr ? Strings.RecordSequenceBrowseFr : Strings.RecordSequenceBrowseEn;
        CancelButton.Content = isFr ? Strings.CloseFr : Strings.CloseEn;
        StartButton.Content = isFr ? Strings.RecordSequenceStartFr : Strings.RecordSequenceStartEn;
    }

    private void UnlimitedCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Guards against the handler running before DurationTextBox has been assigned, which would
        // otherwise throw.
        if (DurationTextBox == null) return;
        // An indeterminate (null) check state counts as unchecked, so the duration box stays
        // enabled.
        DurationTextBox.IsEnabled = !(UnlimitedCheckBox.IsChecked ?? false);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The format selected at browse time decides the filter, default name and which extension
        // is trimmed.
        bool isGif = GifRadio.IsChecked ?? false;
        bool isFrench = MainWindow.IsFrenchUiStatic();

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = isFrench ? Strings.RecordSequenceFr : Strings.RecordSequenceSaveTitleEn,
            Filter = isGif
                ? Strings.RecordSequenceFilterGif
                : Strings.RecordSequenceFilterPng,
            FileName = isGif ? Strings.RecordSequenceDefaultGif : Strings.RecordSequenceDefaultPng,
            DefaultExt = isGif ? Strings.RecordSequenceDefaultExtGif : Strings.RecordSequenceDefaultExtPng
        };

        if (dialog.ShowDialog(this) == true)
        {
            string path = dialog.FileName;
            
            // Remove any file extension from the path because ScreenshotSequenceRecorder will add it.
            if (isGif && path.EndsWith(Strings.RecordSequenceDefaultExtGif, StringComparison.OrdinalIgnoreCase))
            {
                // Drops the last four characters, so the text box holds a base path without the
                // extension.
                path = path[..^4];
            }
            else if (!isGif && path.EndsWith(Strings.RecordSequenceDefaultExtPng, StringComparison.OrdinalIgnoreCase))
            {
                path = path[..^4];
            }

            // A cancelled save dialog leaves the existing path text unchanged.
            OutputPathTextBox.Text = path;
        }
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // Hides any earlier error so that only the result of this attempt is shown.
        ErrorText.Visibility = Visibility.Collapsed;
        bool isFrench = MainWindow.IsFrenchUiStatic();

        // An empty or whitespace-only path is rejected before the numbers are parsed.
        if (string.IsNullOrWhiteSpace(OutputPathTextBox.Text))
        {
            ShowError(isFrench
                ? Strings.RecordSequenceErrorPathFr
                : Strings.RecordSequenceErrorPathEn);
            return;
        }

        // Invariant culture with NumberStyles.Float means "12.5" parses on every locale, while
        // "12,5" fails. Zero and negative rates are also rejected.
        if (!double.TryParse(FpsTextBox.Text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double fps) || fps <= 0)
        {
            ShowError(isFrench
                ? Strings.RecordSequenceErrorFpsFr
                : Strings.RecordSequenceErrorFpsEn);
            return;
        }

        // Stays null when Unlimited is checked, meaning the recording has no time limit.
        TimeSpan? maxDuration = null;
        if (!(UnlimitedCheckBox.IsChecked ?? false))
        {
            if (!double.TryParse(DurationTextBox.Text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double seconds) || seconds <= 0)
            {
                ShowError(isFrench
                    ? Strings.RecordSequenceErrorDurationFr
                    : Strings.RecordSequenceErrorDurationEn);
                return;
            }
            // For example, "90" becomes a limit of one minute thirty seconds.
            maxDuration = TimeSpan.FromSeconds(seconds);
        }

        // PNG sequence is chosen whenever the GIF radio button is not checked.
        SelectedFormat = (GifRadio.IsChecked ?? false) ? SequenceImageFormat.AnimatedGif : SequenceImageFormat.PngSequence;
        Fps = fps;
        MaxDuration = maxDuration;
        OutputBasePath = OutputPathTextBox.Text;
        // Setting DialogResult closes the modal window and makes ShowDialog return true. The early
        // returns above skip this line, which keeps the dialog open.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Makes ShowDialog return false, and the properties keep their earlier values.
        DialogResult = false;
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }
}
