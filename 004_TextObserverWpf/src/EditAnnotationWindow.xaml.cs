/*
 * Modal dialog for typing a note on a selected range: the caller builds it with a language code,
 * shows it, then reads AnnotationText and checks DialogResult, which Save sets to true and Cancel
 * to false.
 */
using System;
using System.Windows;

namespace TextObserver.Wpf;

public partial class EditAnnotationWindow : Window
{
    public string AnnotationText
    {
        // Null maps to an empty string in both directions, so callers never get null back.
        get => AnnotationTextBox.Text ?? string.Empty;
        set => AnnotationTextBox.Text = value ?? string.Empty;
    }

    public EditAnnotationWindow(string language)
    {
        InitializeComponent();
        ApplyLanguage(language);
    }

    private void ApplyLanguage(string language)
    {
        // Only a case-insensitive exact "fr" selects French, so a code such as "fr-FR" gets
        // English labels.
        bool fr = language.Equals("fr", StringComparison.OrdinalIgnoreCase);

        Title             = fr ? "Annoter la sélection"  : "Annotate selection";
        HeaderTextBlock.Text = fr
            ? "Saisissez votre note pour cet intervalle :"
            : "Enter your note for this range:";

        SaveButton.Content   = fr ? "Sauvegarder"      : "Save";
        CancelButton.Content = fr ? "Annuler"          : "Cancel";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
