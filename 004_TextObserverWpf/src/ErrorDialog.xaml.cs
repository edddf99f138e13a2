/*
 * Reports an exception in French or English. The static Show flattens the exception chain into a
 * detail text, then builds and shows this window modally on the application's dispatcher. The
 * window shows a short message naming the innermost cause, the log folder path, and the full text
 * in an expander, with buttons to open the folder, copy the details and close.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;

namespace TextObserver.Wpf;

public partial class ErrorDialog : Window
{
    private readonly string _logFolder;
    private readonly string _fullDetails;

    // Entry point statique
    public static void Show(Exception ex, bool fatal = false, bool isFrench = true)
    {
        // The path is used only for display and the open button, and this window writes nothing
        // there.
        var logFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TextObserver", "logs");

        var sb = new System.Text.StringBuilder();
        var current = ex;
        int depth = 0;
        // Each level adds its type, message and stack trace, with an INNER separator before every
        // level after the first, so an outer exception with one inner one gives two blocks and one
        // separator.
        while (current != null)
        {
            if (depth > 0) sb.AppendLine().AppendLine("--- INNER ---");
            sb.AppendLine($"Type     : {current.GetType().FullName}");
            sb.AppendLine(current.Message);
            if (!string.IsNullOrWhiteSpace(current.StackTrace))
                sb.AppendLine(current.StackTrace);
            current = current.InnerException;
            depth++;
        }
        string details = sb.ToString().TrimEnd();

        // Invoke runs the delegate synchronously on the UI thread, so Show can be called from
        // background threads and returns only after the dialog closes. With no current
        // application, nothing is shown.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            var dlg = new ErrorDialog(ex, fatal, isFrench, logFolder, details);
            dlg.ShowDialog();
        });
    }

    // Constructeur
    private ErrorDialog(Exception ex, bool fatal, bool isFrench,
                        string logFolder, string details)
    {
        InitializeComponent();
        _logFolder   = logFolder;
        _fullDetails = details;

        string shortMsg = BuildShortMessage(ex);

        if (isFrench)
        {
            Title                  = fatal ? "Observeur du Langage — ERREUR FATALE" : "Observeur du Langage — Erreur";
            TitleTextBlock.Text    = fatal ? "Une erreur fatale a provoqué la fermeture de l'application" : "Une erreur s'est produite";
            MessageTextBlock.Text  = shortMsg;
            LogHintTextBlock.Text  = "Journaux d'erreurs : " + logFolder;
            DetailsExpander.Header = "Détails techniques (pour rapport de bug)";
            OpenLogButton.Content  = "Ouvrir le dossier des logs";
            CopyButton.Content     = "Copier les détails";
            CloseButton.Content    = fatal ? "Fermer l'application" : "Fermer";
        }
        else
        {
            Title                  = fatal ? "Language Observer — FATAL ERROR" : "Language Observer — Error";
            TitleTextBlock.Text    = fatal ? "A fatal error has caused the application to close" : "An error has occurred";
            MessageTextBlock.Text  = shortMsg;
            LogHintTextBlock.Text  = "Error logs: " + logFolder;
            DetailsExpander.Header = "Technical details (for bug report)";
            OpenLogButton.Content  = "Open log folder";
            CopyButton.Content     = "Copy details";
            CloseButton.Content    = fatal ? "Close application" : "Close";
        }

        DetailsTextBox.Text = string.IsNullOrWhiteSpace(details)
            ? (isFrench ? "Aucun détail disponible." : "No details available.")
            : details;
    }

    /// <summary>
    /// Walks to the innermost exception. When it differs from the outer one, the result joins them,
    /// so an outer "Load failed" wrapping a FileNotFoundException gives the outer message, an
    /// arrow, then that type name and its message.
    /// </summary>
    private static string BuildShortMessage(Exception ex)
    {
        if (ex == null) return "Erreur inconnue.";
        // Remonter à l'erreur la plus profonde pour le message court
        var deepest = ex;
        while (deepest.InnerException != null) deepest = deepest.InnerException;
        // Si l'inner exception est plus spécifique, l'indiquer
        if (deepest != ex)
            return $"{ex.Message} → {deepest.GetType().Name}: {deepest.Message}";
        return ex.Message;
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execute opens the folder in the file explorer. A missing folder is skipped,
            // and any failure to start is swallowed.
            if (Directory.Exists(_logFolder))
                Process.Start(new ProcessStartInfo(_logFolder) { UseShellExecute = true });
        }
        catch { }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard errors are ignored, and the button label changes in either case.
        try { System.Windows.Clipboard.SetText(_fullDetails); } catch { }
        CopyButton.Content = "Copié !"; // feedback visuel simple
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
