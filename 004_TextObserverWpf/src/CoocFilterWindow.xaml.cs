/*
 * Edits a shared word block list for co-occurrence analysis. The text box holds an editable text
 * form of CooccurrenceFilterListStore.Shared, and edits reach the store only through CommitText,
 * which parses the text, saves the store and recounts. Import, clear and reset change the store
 * first, save it, then call LoadFromStore to refill the controls. The static FilterEnabled flag,
 * toggled by the check box, decides whether Active hands out the shared list or null.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using TextObserver.Core;
using ala;

namespace TextObserver.Wpf
{
    /// <summary>
    /// Sperrliste für die Kookkurrenz-Analyse bearbeiten. Hält eine gemeinsame
    /// CooccurrenceFilterListStore und aktualisiert sie beim Speichern,
    /// aktiviert einen Export und stellt den aktiven Filter bereit.
    /// </summary>
    public partial class CoocFilterListWindow : Window
    {
        /// <summary>
        /// Set while LoadFromStore fills the controls, so the change handlers ignore those
        /// programmatic updates.
        /// </summary>
        private bool _loading;

        public CoocFilterListWindow()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it writes into the named controls.
            LoadFromStore();
        }

        private void LoadFromStore()
        {
            _loading = true;
            WordsTextBox.Text = CooccurrenceFilterListStore.Shared.ToText();
            EnabledCheckBox.IsChecked = FilterEnabled;
            _loading = false;
            // Called explicitly because the text change during loading was ignored by
            // WordsTextBox_TextChanged.
            UpdateCount();
        }

        /// <summary>Der gerade aktive Filter (zum Anwenden) – null wenn aus.</summary>
        public static CooccurrenceFilterList? Active
        {
            get
            {
                // Callers get null rather than an empty list when filtering is off.
                if (!FilterEnabled) return null;
                return CooccurrenceFilterListStore.Shared;
            }
        }

        private void UpdateCount()
        {
            // Zählt einmalig (unabhängig vom aktiven Filter) über das Textfeld.
            var tmp = new CooccurrenceFilterList(null);
            // Parsing into a throwaway list counts unsaved edits without touching the shared
            // store.
            tmp.SetFromText(WordsTextBox.Text);
            // A count of exactly 1 picks the singular text; any other count, including 0, is shown
            // as the number followed by the plural text.
            CountLabel.Text = tmp.Count == 1 ? axg.bs() : tmp.Count + axg.bS();
        }

        private void WordsTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_loading) return;
            UpdateCount();
        }

        private void EnabledCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            // An indeterminate check box (null) counts as disabled.
            FilterEnabled = EnabledCheckBox.IsChecked ?? false;
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            CommitText();
            // The count shown is taken from the store after parsing, not from the raw text.
            MessageBox.Show(this, axg.bT() + CooccurrenceFilterListStore.Shared.Count + axg.bt(),
                axg.bU(), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Textfeld in den gemeinsamen Store übernehmen und speichern.</summary>
        private void CommitText()
        {
            CooccurrenceFilterListStore.Shared.SetFromText(WordsTextBox.Text);
            CooccurrenceFilterListStore.Save();
            UpdateCount();
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = axg.bu(),
                Filter = axg.bV(),
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                int added = CooccurrenceFilterListStore.Shared.Import(dlg.FileName);
                CooccurrenceFilterListStore.Save();
                // Reloading replaces the text box contents with the merged list, so any
                // uncommitted edits in the text box are overwritten.
                LoadFromStore();
                // A return of 0 selects the message without a number.
                MessageBox.Show(this, added != 0 ? added + axg.bv() : axg.bW(),
                    axg.bw(), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, axg.bX() + ex.Message, axg.bw(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Title = axg.bx(),
                FileName = axg.bY(),
                DefaultExt = axg.by(),
                Filter = axg.bZ(),
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // Committing first makes the exported file match the current text box; a failure
                // here is reported like a failed export.
                CommitText();
                CooccurrenceFilterListStore.Shared.Save(dlg.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, axg.Bd() + ex.Message, axg.bz(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(this, axg.CA(), axg.Ca(), MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any answer other than Yes leaves the list untouched.
            if (confirm != MessageBoxResult.Yes) return;
            CooccurrenceFilterListStore.Shared.Clear();
            CooccurrenceFilterListStore.Save();
            LoadFromStore();
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Unlike clearing, reset asks for no confirmation.
            CooccurrenceFilterListStore.Shared.ResetToDefault();
            CooccurrenceFilterListStore.Save();
            LoadFromStore();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Änderungen ohne explizites "Anwenden" beim Schließen übernehmen.
            CommitText();
            // The commit runs before the base handler.
            base.OnClosing(e);
        }

        // Zustand über alle Fenster und mehrere Analysen hinweg erhalten.
        private static bool FilterEnabled = true;
    }
}
