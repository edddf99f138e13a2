/*
 * Shows an about window whose title, text lines and close button are set in French or English in
 * the constructor, with the language read once from MainWindow.IsFrenchUiStatic.
 */
using System.Windows;

namespace TextObserver.Wpf;

public partial class CreditsWindow : Window
{
    public CreditsWindow()
    {
        // InitializeComponent must run first, because it creates the named elements filled in
        // below, which are null before it.
        InitializeComponent();
        bool fr = MainWindow.IsFrenchUiStatic();
        Title            = fr
            ? "À propos — Observeur du Langage"
            : "About — Language Observer";
        PortLine.Text       = fr
            ? "Portage .NET contemporain et modernisation de l\u2019IHM"
            : ".NET contemporary port and UI modernisation";
        PortDetail.Text     = fr
            ? "Version 1.1.2 — LTS .NET 8 • WPF • Material Design • CI/CD"
            : "Version 1.1.2 — .NET 8 LTS • WPF • Material Design • CI/CD";
        ConceptionLine.Text = fr
            ? "Conception originale, modèles mathématiques et logique R :"
            : "Original concept, mathematical models, and R logic:";
        CloseBtn.Content = fr ? "Fermer" : "Close";
    }

    private void CloseBtn_Click(object? sender, RoutedEventArgs e) => Close();
}
