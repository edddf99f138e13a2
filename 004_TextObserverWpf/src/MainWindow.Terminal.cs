/*
 * Drives three features of the main window. The first marks the forms specific to one partition in
 * the rendered label cloud: each form is coloured by the sign of its score and sized by its
 * magnitude relative to the largest one, and the marks can be isolated or cleared. The second
 * mirrors AppLog entries into a terminal tab with level and text filtering, copy, save and clear.
 * The third decorates experimental tabs with a badge and a banner, and the last part resolves
 * corpus text sources through an ordered list of search directories. The label code shares
 * _labelVisuals, the recorded default brushes and sizes, and _animatedLabels. Show must run before
 * Clear to have anything to restore. The terminal code shares _terminalRows and does nothing until
 * InitialiseTerminal sets _terminalReady.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using HelixToolkit.Wpf;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using TextObserver.Bridge;
using TextObserver.Core;

namespace TextObserver.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Colours and resizes every form returned by SpecificFormsToShow, then enlarges the
        /// selected partition's own label. It re-applies the overlay, may start the heartbeat,
        /// broadcasts the marking and reports counts in the status bar and the log.
        /// </summary>
        private void FormesSpecifShow_Click(object sender, RoutedEventArgs e)
        {
            var france = IsFrenchUi();
            // When CloudIsReady returns false, the method stops before touching any label and sets
            // no status of its own.
            if (!CloudIsReady(france))
            {
                return;
            }

            var forms = SpecificFormsToShow();
            if (forms.Count == 0)
            {
                SetStatus(france ? "Aucune forme spécifique de cette partition." : "No part-specific forms for this partition.");
                return;
            }

            // The largest absolute score over both signs becomes the divisor, so every normalised
            // value below lies between 0 and 1. If all scores are zero, the divisor is forced to
            // 1, which avoids a division by zero and gives every form a normalised value of 0.
            var maxAmplitude = forms.Max(r => Math.Abs(r.Score));
            if (maxAmplitude <= 0) maxAmplitude = 1;

            int shown = 0, missing = 0;
            foreach (var form in forms)
            {
                // Forms whose label cannot be rendered are counted as missing and never added to
                // _animatedLabels.
                var visual = EnsureLabelVisual(form.Term);
                if (visual == null)
                {
                    missing++;
                    continue;
                }

                // Surutilisées en rouge, sous-utilisées en vert.
                visual.Foreground = form.Score >= 0 ? OverUsedBrush : UnderUsedBrush;

                // Falls back to 14 when no default size was recorded for the term or the recorded
                // size is not positive.
                var baseSize = _labelDefaultFontSize.TryGetValue(form.Term, out var size) && size > 0 ? size : 14;
                var normalised = Math.Abs(form.Score) / maxAmplitude;
                // Example: scores 4 and -2 give maxAmplitude 4. The -2 form normalises to 0.5 and,
                // with base 14, gets a size of 14 × (SpecificFormMinScale + 0.625), while the 4
                // form gets 14 × (SpecificFormMinScale + 1.25).
                visual.FontSize = baseSize * (SpecificFormMinScale + 1.25 * normalised);

                // Terms recorded here are the ones FormesSpecifClear_Click forgets when it empties
                // the set.
                _animatedLabels.Add(form.Term);
                shown++;
            }

            // La partition sélectionnée grossit, teintée en ambre.
            var selected = FormesSpecifPartCombo.SelectedItem?.ToString();
            // The partition name is itself treated as a label term: with no recorded size it
            // becomes 14 × 1.60 = 22.4.
            if (!string.IsNullOrWhiteSpace(selected))
            {
                var partVisual = EnsureLabelVisual(selected!);
                if (partVisual != null)
                {
                    partVisual.Foreground = PartitionHighlightBrush;
                    var partSize = _labelDefaultFontSize.TryGetValue(selected!, out var baseSize) && baseSize > 0 ? baseSize : 14;
                    partVisual.FontSize = partSize * 1.60;
                    _animatedLabels.Add(selected!);
                }
            }

            // Runs only after every visual has been updated, so the overlay and the broadcast see
            // the final colours and sizes. The heartbeat starts only when its checkbox is ticked.
            ApplyMarkedPointsOverlay();
            if (HeartbeatCheckBox.IsChecked == true)
            {
                StartHeartbeat();
            }
            BroadcastMarquage();

            // A score of exactly zero counts as over-used, matching the colour test above where
            // zero takes OverUsedBrush.
            var over = forms.Count(f => f.Score >= 0);
            var under = forms.Count - over;
            SetStatus(france
                ? $"Formes spécifiques de la partition — {shown} affichées ({over} surutilisées ○, {under} sous-utilisées ✗)"
                    + (missing > 0 ? $", {missing} sans libellé rendu." : ".")
                : $"Part-specific forms — {shown} shown ({over} over-used ○, {under} under-used ✗)"
                    + (missing > 0 ? $", {missing} without a rendered label." : "."));
            // AppLog calls take the French message, then the English one, then a category.
            AppLog.Info(
                $"Formes spécifiques de {selected} : {shown} affichée(s), {missing} sans libellé.",
                $"Part-specific forms of {selected}: {shown} shown, {missing} without a label.",
                "Analyse");
        }

        /// <summary>
        /// Hides every rendered result label that is not kept, then delegates to
        /// FormesSpecifShow_Click to colour and size the kept forms and the partition. It returns
        /// silently when there is nothing specific to show.
        /// </summary>
        private void FormesSpecifIsolate_Click(object sender, RoutedEventArgs e)
        {
            var france = IsFrenchUi();
            if (!CloudIsReady(france))
            {
                return;
            }

            var toShow = SpecificFormsToShow();
            if (toShow.Count == 0)
            {
                return;
            }

            // Matching is case-insensitive, and the selected partition name is added so its own
            // label stays visible.
            var keep = new HashSet<string>(toShow.Select(r => r.Term), StringComparer.OrdinalIgnoreCase);
            var selectedPartition = FormesSpecifPartCombo.SelectedItem?.ToString();
            if (!string.IsNullOrWhiteSpace(selectedPartition))
            {
                keep.Add(selectedPartition!);
            }

            // Les formes du résultat qui ne sont pas gardées sont rendues transparentes.
            var imaged = new HashSet<string>(_lastResult.RowLabels, StringComparer.OrdinalIgnoreCase);
            var hidden = 0;
            foreach (var (term, visual) in _labelVisuals)
            {
                if (!imaged.Contains(term) || keep.Contains(term))
                {
                    continue;
                }

                visual.Foreground = Brushes.Transparent;
                hidden++;
            }

            // The kept forms are skipped by the loop above, and this call gives them their marking
            // colours and sizes. It also sets a status, which the SetStatus call below then
            // replaces.
            FormesSpecifShow_Click(sender, e);
            SetStatus(france
                ? $"Mode @ : les {keep.Count} formes spécifiques sont gardées, les autres utilisent son teinte pleine transparente {hidden}."
                : $"@ mode : the {keep.Count} part-specific forms are kept, {hidden} others are switched to full transparency.");
        }

        /// <summary>
        /// Stops the heartbeat and forgets the animated terms. It restores each rendered label's
        /// recorded brush and size where one exists, then drops on-demand labels and refreshes the
        /// overlay and broadcast.
        /// </summary>
        private void FormesSpecifClear_Click(object sender, RoutedEventArgs e)
        {
            StopHeartbeat();
            _animatedLabels.Clear();
            // Retour à l'apparence de repos : couleur de base et taille d'origine
            // pour chaque forme dont le libellé avait déjà été rendu.
            foreach (var (term, visual) in _labelVisuals)
            {
                if (_labelDefaultBrush.TryGetValue(term, out var brush))
                {
                    visual.Foreground = brush;
                }

                if (_labelDefaultFontSize.TryGetValue(term, out var size))
                {
                    visual.FontSize = size;
                }
            }
            DropOnDemandLabels();
            ApplyMarkedPointsOverlay();
            BroadcastMarquage();
            SetStatus(IsFrenchUi()
                ? "Marquage multiple de la partition désactivé."
                : "Corpus-wide marking disabled.");
        }

        /// <summary>
        /// A frozen brush cannot be modified, so it can be shared as a static resource and used
        /// from any thread.
        /// </summary>
        private static Brush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        // ------------------------------------------------------------------
        // Terminal intégré — affiche les événements du canal applicatif AppLog.
        // ------------------------------------------------------------------

        private void ShowOutputTab()
        {
            if (TerminalTabItem != null)
            {
                TerminalTabItem.IsSelected = true;
            }
        }

        /// <summary>
        /// Binds the list to _terminalRows and sets the ready flag that the AppLog handlers check.
        /// It subscribes to AppLog's events and detaches them when the window closes, so the event
        /// source no longer references a closed window.
        /// </summary>
        private void InitialiseTerminal()
        {
            TerminalList.ItemsSource = _terminalRows;
            _terminalReady = true;

            // L'abonnement au canal est détaché à la fermeture de la fenêtre.
            AppLog.EntryAdded += OnAppLogEntryAdded;
            AppLog.Cleared += OnAppLogCleared;
            Closed += (_, _) =>
            {
                AppLog.EntryAdded -= OnAppLogEntryAdded;
                AppLog.Cleared -= OnAppLogCleared;
            };

            // The level combo is filled here before the rebuild, so PassesTerminalFilter reads a
            // real selection rather than an empty list.
            ApplyTerminalLanguage(IsFrenchUi());
            RebuildTerminal();
        }

        /// <summary>
        /// Entries logged before InitialiseTerminal are ignored here, but the first RebuildTerminal
        /// picks them up again from AppLog.Snapshot.
        /// </summary>
        private void OnAppLogEntryAdded(AppLogEntry entry)
        {
            if (!_terminalReady)
            {
                return;
            }

            // Already on the UI thread: the row is appended synchronously.
            if (Dispatcher.CheckAccess())
            {
                AppendTerminalEntry(entry);
                return;
            }

            // Les événements peuvent naître sur n'importe quel fil ; la copie
            // dans l'ObservableCollection ne se fait que sur le fil d'affichage.
            Dispatcher.BeginInvoke(new Action(() => AppendTerminalEntry(entry)));
        }

        /// <summary>
        /// A clear of the log is handled by rebuilding from the new snapshot, marshalled to the UI
        /// thread the same way as new entries.
        /// </summary>
        private void OnAppLogCleared()
        {
            if (!_terminalReady)
            {
                return;
            }

            if (Dispatcher.CheckAccess())
            {
                RebuildTerminal();
                return;
            }

            Dispatcher.BeginInvoke(new Action(RebuildTerminal));
        }

        /// <summary>
        /// A filtered-out entry still refreshes the status, because the total counted from the
        /// snapshot has grown by one.
        /// </summary>
        private void AppendTerminalEntry(AppLogEntry entry)
        {
            if (!PassesTerminalFilter(entry))
            {
                UpdateTerminalStatus();
                return;
            }

            _terminalRows.Add(ToRow(entry, IsFrenchUi()));
            if (TerminalAutoScrollCheck.IsChecked == true && _terminalRows.Count > 0)
            {
                // ^1 is the last row, the one just appended.
                TerminalList.ScrollIntoView(_terminalRows[^1]);
            }
            UpdateTerminalStatus();
        }

        /// <summary>
        /// Replaces all rows with the entries of a fresh snapshot that pass the current filter,
        /// rendered in the current language. Filter changes and log clears both go through here.
        /// </summary>
        private void RebuildTerminal()
        {
            if (!_terminalReady)
            {
                return;
            }

            var france = IsFrenchUi();
            _terminalRows.Clear();
            foreach (var entry in AppLog.Snapshot())
            {
                if (PassesTerminalFilter(entry))
                {
                    _terminalRows.Add(ToRow(entry, france));
                }
            }

            if (TerminalAutoScrollCheck.IsChecked == true && _terminalRows.Count > 0)
            {
                TerminalList.ScrollIntoView(_terminalRows[^1]);
            }
            UpdateTerminalStatus();
        }

        /// <summary>
        /// Produces one display line, for example "14:03:07  [ATT.]  Analyse  —  message". Levels
        /// not listed fall back to InfoBrush.
        /// </summary>
        private static TerminalRow ToRow(AppLogEntry entry, bool france)
        {
            var text = entry.Text(france);
            var line = $"{entry.Time:HH:mm:ss}  [{LevelTag(entry.Level)}]  {entry.Category}  —  {text}";
            Brush brush = entry.Level switch
            {
                AppLogLevel.Debug => DebugBrush,
                AppLogLevel.Success => SuccessBrush,
                AppLogLevel.Warning => WarnBrush,
                AppLogLevel.Error => ErrorBrush,
                _ => InfoBrush
            };
            return new TerminalRow(line, brush, entry.Level, text);
        }

        /// <summary>
        /// The same short tags are used in both languages, in the terminal and in saved files
        /// alike.
        /// </summary>
        private static string LevelTag(AppLogLevel level) => level switch
        {
            AppLogLevel.Debug => "DÉB.",
            AppLogLevel.Success => "OK",
            AppLogLevel.Warning => "ATT.",
            AppLogLevel.Error => "ERR.",
            _ => "INFO"
        };

        /// <summary>
        /// The combo index is cast directly to AppLogLevel, so the label order built in
        /// ApplyTerminalLanguage must follow the enum's numeric order. A missing combo gives 0, and
        /// a selection of -1 is clamped to 0.
        /// </summary>
        private bool PassesTerminalFilter(AppLogEntry entry)
        {
            var selected = TerminalLevelCombo?.SelectedIndex ?? 0;
            var min = (AppLogLevel)Math.Clamp(selected, 0, 4);
            if (entry.Level < min)
            {
                return false;
            }

            // A non-blank filter keeps an entry when its message in the current language or its
            // category contains the text, ignoring case.
            var needle = TerminalFilterBox?.Text;
            if (string.IsNullOrWhiteSpace(needle))
            {
                return true;
            }

            var text = entry.Text(IsFrenchUi());
            return text.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || entry.Category.Contains(needle, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shows displayed rows against every entry in the log, for example "3 shown of 10".
        /// </summary>
        private void UpdateTerminalStatus()
        {
            var france = IsFrenchUi();
            var total = AppLog.Snapshot().Count;
            TerminalStatusLabel.Text = france
                ? $"{_terminalRows.Count} affiché(s) sur {total}"
                : $"{_terminalRows.Count} shown of {total}";
        }

        /// <summary>
        /// Relabels the terminal controls and rebuilds the level items in the chosen language while
        /// keeping the previous index. On the first call the index is -1, which becomes 0, the most
        /// permissive level.
        /// </summary>
        private void ApplyTerminalLanguage(bool france)
        {
            TerminalTabItem.Header = "Sortie";
            TerminalLevelLabel.Text = france ? "Niveau :" : "Level:";
            TerminalFilterLabel.Text = france ? "Filtre :" : "Filter:";
            TerminalAutoScrollCheck.Content = france ? "défiler automatiquement" : "auto-scroll";
            TerminalCopyButton.Content = france ? "Copier la sélection" : "Copy selection";
            TerminalSaveButton.Content = france ? "Enregistrer…" : "Save…";
            TerminalClearButton.Content = france ? "Effacer" : "Clear";

            var previous = TerminalLevelCombo.SelectedIndex;
            TerminalLevelCombo.Items.Clear();
            var labels = france
                ? new[] { "toutes (debug)", "information", "succès", "attention", "erreur" }
                : new[] { "all (debug)", "information", "success", "warning", "error" };
            foreach (var label in labels)
            {
                TerminalLevelCombo.Items.Add(new ComboBoxItem { Content = label });
            }
            TerminalLevelCombo.SelectedIndex = previous < 0 ? 0 : previous;
        }

        /// <summary>
        /// Any filter change rebuilds the whole list, so the new filter also applies to entries
        /// already shown.
        /// </summary>
        private void TerminalFilter_Changed(object sender, RoutedEventArgs e)
        {
            RebuildTerminal();
        }

        /// <summary>
        /// Copies only the rows currently displayed, that is after filtering. A failure to reach
        /// the clipboard is logged as an exception rather than propagated.
        /// </summary>
        private void TerminalCopy_Click(object sender, RoutedEventArgs e)
        {
            if (_terminalRows.Count == 0)
            {
                return;
            }

            try
            {
                var lines = _terminalRows.Select(r => r.Line);
                Clipboard.SetText(string.Join(Environment.NewLine, lines));
                SetStatus(IsFrenchUi() ? "Sortie du terminal copiée." : "Terminal output copied.");
            }
            catch (Exception ex)
            {
                AppLog.Exception(ex, "Échec de la copie de la sortie du terminal.", "Failed to copy the terminal output.", "Finalisation");
            }
        }

        /// <summary>
        /// Writes every entry in the log, ignoring the terminal filter, with full date and time.
        /// The file is UTF-8 without a byte order mark, and the suggested name carries the current
        /// timestamp.
        /// </summary>
        private void TerminalSave_Click(object sender, RoutedEventArgs e)
        {
            var france = IsFrenchUi();
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = france
                    ? "Journal textuel (*.txt)|*.txt|Tous les fichiers (*.*)|*.*"
                    : "Text log (*.txt)|*.txt|All files (*.*)|*.*",
                FileName = $"terminal_textobserver_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
            };

            // ShowDialog returns a nullable bool; cancelling or closing the dialog both leave it
            // not true.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                var builder = new StringBuilder();
                foreach (var entry in AppLog.Snapshot())
                {
                    builder.AppendLine($"{entry.Time:yyyy-MM-dd HH:mm:ss}  [{LevelTag(entry.Level)}]  {entry.Category}  —  {entry.Text(france)}");
                }

                File.WriteAllText(dialog.FileName, builder.ToString(), new System.Text.UTF8Encoding(false));
                AppLog.Success($"Sortie du terminal enregistrée dans {dialog.FileName}", $"Terminal output saved to {dialog.FileName}", "Finalisation");
            }
            catch (Exception ex)
            {
                AppLog.Exception(ex, "Le terminal n'a pas pu enregistrer sa sortie.", "The terminal could not save its output.", "Finalisation");
            }
        }

        /// <summary>
        /// The log is emptied first and then receives one entry recording the clear, so the
        /// terminal does not end up blank.
        /// </summary>
        private void TerminalClear_Click(object sender, RoutedEventArgs e)
        {
            AppLog.Clear();
            AppLog.Info("Sortie du terminal effacée.", "Terminal output cleared.", "Finalisation");
        }

        // ------------------------------------------------------------------
        // Fonctions encore expérimentales (Trajectoires vitesses, Diversité
        // des formes) — étiquette posée sur l'intitulé d'onglet et bandeau
        // d'avertissement au sommet du contenu de l'onglet.
        // ------------------------------------------------------------------

        private void ApplyTestMarks(bool fr)
        {
            // The keys are the identifiers passed to FeatureStatus.IsInTest; the labels are what
            // the tab header shows.
            MarkTab(TrajectoryTabItem, "trajectories", "Trajectoires vitesses", fr);
            MarkTab(DiversityTabItem, "diversity", fr ? "Diversité des formes" : "Form diversity", fr);
        }

        /// <summary>
        /// A missing tab is ignored. A feature out of test gets a plain header and loses its
        /// banner; one in test gets the badge and the banner. Repeated calls do not stack banners,
        /// because AddTestBanner recognises its own wrapper.
        /// </summary>
        private void MarkTab(System.Windows.Controls.TabItem? tab, string key, string label, bool fr)
        {
            if (tab == null)
            {
                return;
            }

            if (!FeatureStatus.IsInTest(key))
            {
                // Onglet remis en service : libellé nu, bandeau retiré.
                tab.Header = label;
                RemoveTestBanner(tab);
                return;
            }

            tab.Header = HeaderWithBadge(label, fr);
            AddTestBanner(tab, fr);
        }

        // Intitulé d'onglet à deux éléments : libellé + petite étiquette orangée.
        private static StackPanel HeaderWithBadge(string label, bool fr)
        {
            // The header is a horizontal pair: the tab label followed by a small rounded badge.
            var title = new TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var badgeText = new TextBlock
            {
                Text = FeatureStatus.Badge(fr),
                FontSize = 9.5,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = Brushes.White,
                Margin = new Thickness(5, 0, 5, 1)
            };
            // The badge background uses the same RGB colour as the banner's left border.
            var badge = new Border
            {
                Child = badgeText,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(7, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(138, 109, 59))
            };

            return new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { title, badge } };
        }

        /// <summary>
        /// Wraps the tab's current content in a DockPanel named RestrictionBanner, with the notice
        /// docked on top and the original content filling the rest. That name is the marker both
        /// this method and RemoveTestBanner use to recognise the wrapper.
        /// </summary>
        private void AddTestBanner(System.Windows.Controls.TabItem tab, bool fr)
        {
            // Déjà posé : rafraîchit simplement le texte pour suivre la langue.
            if (tab.Content is System.Windows.Controls.DockPanel existing
                && existing.Name == "RestrictionBanner")
            {
                // On an already wrapped tab, only the notice text is refreshed so it follows a
                // language change.
                if (existing.Children.Count > 0
                    && existing.Children[0] is Border border
                    && border.Child is TextBlock tb)
                {
                    tb.Text = FeatureStatus.Notice(fr);
                }
                return;
            }

            // Null or non-UIElement content is left as is and receives no banner.
            if (tab.Content is not UIElement content)
            {
                return;
            }

            var text = new TextBlock
            {
                Text = FeatureStatus.Notice(fr),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11.5
            };
            // Resource references rather than fixed values, so the colours follow a later theme
            // change.
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextoTheme.Muted");

            var border2 = new Border
            {
                Child = text,
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(8, 6, 8, 0),
                CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(3, 0, 0, 0),
                BorderBrush = new SolidColorBrush(Color.FromRgb(138, 109, 59))
            };
            border2.SetResourceReference(Border.BackgroundProperty, "TextoTheme.BrushCard");

            var host = new System.Windows.Controls.DockPanel { Name = "RestrictionBanner", LastChildFill = true };
            // Docking the banner on top leaves the last child, the original content, to fill the
            // remaining space through LastChildFill.
            System.Windows.Controls.DockPanel.SetDock(border2, System.Windows.Controls.Dock.Top);
            host.Children.Add(border2);
            // A WPF element can have only one logical parent, so the content is detached from the
            // tab before being added to the host.
            tab.Content = null;
            host.Children.Add(content);
            tab.Content = host;
        }

        /// <summary>
        /// Undoes AddTestBanner by taking the host's second child, the original content, and
        /// putting it back as the tab's content.
        /// </summary>
        private void RemoveTestBanner(System.Windows.Controls.TabItem tab)
        {
            if (tab.Content is not System.Windows.Controls.DockPanel host || host.Name != "RestrictionBanner")
            {
                return;
            }

            UIElement? content = host.Children.Count >= 2 ? host.Children[1] : null;
            if (content == null)
            {
                return;
            }

            // The content is removed from the host first, for the same single-parent rule as when
            // it was wrapped.
            host.Children.Remove(content);
            tab.Content = content;
        }

        /// <summary>
        /// Returns existing directories in priority order: the active workspace's corpus, root and
        /// cleaned paths, then the last directory a text was found in. Blank, missing and duplicate
        /// paths are skipped, compared case-insensitively.
        /// </summary>
        private IReadOnlyList<string> CorpusSearchDirectories()
        {
            var dirs = new List<string>();

            void Add(string? directory)
            {
                if (!string.IsNullOrWhiteSpace(directory)
                    && Directory.Exists(directory)
                    && !dirs.Contains(directory, StringComparer.OrdinalIgnoreCase))
                {
                    dirs.Add(directory);
                }
            }

            // L'espace actif d'abord : c'est là qu'il faut chercher en priorité.
            if (_activeWorkspace != null)
            {
                Add(_activeWorkspace.CorpusPath);
                Add(_activeWorkspace.RootPath);
                Add(_activeWorkspace.CleanedPath);
            }

            Add(_lastTextCorpusDirectory);

            return dirs;
        }

        /// <summary>
        /// Returns null at once for blank input or a data:text/plain URI. Otherwise it searches
        /// through CorpusTextSource.Resolve and, if that fails and prompt is true, asks the user. A
        /// successful result remembers its directory, so later searches also look there.
        /// </summary>
        private string? ResolveCorpusTextSource(string input, bool prompt)
        {
            if (string.IsNullOrWhiteSpace(input) || input.StartsWith("data:text/plain", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var resolved = TextObserver.Core.CorpusTextSource.Resolve(
                input,
                _activeWorkspace?.ResolveSourceCorpus(),
                CorpusSearchDirectories());

            if (resolved == null && prompt)
            {
                resolved = AskForCorpusTextSource(input);
            }

            if (resolved != null)
            {
                _lastTextCorpusDirectory = Path.GetDirectoryName(resolved);
            }

            return resolved;
        }
    }
}
