using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TextObserver.Core;

namespace TextObserver.Wpf;

public partial class MainWindow
{
    /// <summary>True when the row's checkbox (column 0) is ticked.</summary>
    private static bool IsLexicalRowActive(DataRowView row)
    {
        // A DBNull or any value that is not a bool counts as unticked.
        return row.Row[0] is bool b && b;
    }

    /// <summary>Returns the lexical-form cell of a row, or null if the column is absent.</summary>
    private static string? LexicalFormOf(DataRowView row)
    {
        // The `as string` cast returns null for DBNull as well, so callers must accept a null
        // form.
        return row.Row.Table.Columns.Count > 1 ? row.Row[1] as string : null;
    }

    private void SetLexicalRowsActive(IEnumerable<DataRowView> rows, bool active)
    {
        if (CloudLexicalGrid.ItemsSource is not DataView view)
            return;

        // BeginLoadData suspends notifications, index upkeep and constraint checks while many
        // cells change, so the bulk update costs one refresh. EndLoadData sits in finally so the
        // table never stays in load mode if an assignment throws.
        view.Table.BeginLoadData();
        try
        {
            foreach (DataRowView row in rows)
                row.Row[0] = active;
        }
        finally
        {
            view.Table.EndLoadData();
        }

        UpdateLexicalSelectionLabel();
    }

    private void CloudLexicalGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Other keys, or Space with nothing selected, pass through to the grid untouched.
        if (e.Key != Key.Space || CloudLexicalGrid.SelectedItems.Count == 0)
            return;

        // The selection is copied once, so the all-active test and the update act on the same
        // rows.
        List<DataRowView> selectedRows = CloudLexicalGrid
            .SelectedItems
            .OfType<DataRowView>()
            .ToList();

        // Space toggles the whole selection: off when every row is on, on otherwise.
        bool everyRowIsActive = selectedRows.All(IsLexicalRowActive);
        SetLexicalRowsActive(selectedRows, active: !everyRowIsActive);
        // Marking the event handled keeps the grid from also acting on this Space press.
        e.Handled = true;
    }

    private void LexicalCheckSelected_Click(object sender, RoutedEventArgs e)
    {
        SetLexicalRowsActive(CloudLexicalGrid.SelectedItems.OfType<DataRowView>().ToList(), active: true);
    }

    private void LexicalUncheckSelected_Click(object sender, RoutedEventArgs e)
    {
        SetLexicalRowsActive(CloudLexicalGrid.SelectedItems.OfType<DataRowView>().ToList(), active: false);
    }

    private void PopulateLexicalColumnChoices(IReadOnlyList<string> columnNames)
    {
        // A null list from ReadColumnsToRemove counts as no removals. Names are matched ignoring
        // case.
        HashSet<string> inactive = new(ReadColumnsToRemove() ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        _lexicalColumns.Clear();
        foreach (string name in columnNames)
        {
            _lexicalColumns.Add(new LexicalColumnChoice
            {
                Name = name,
                IsActive = !inactive.Contains(name),
                Changed = UpdateLexicalSelectionLabel
            });
        }

        // Rebind explicitly so the list shows the refreshed choices.
        LexicalColumnsList.ItemsSource = null;
        LexicalColumnsList.ItemsSource = _lexicalColumns;
    }

    private string[] InactiveLexicalColumns()
    {
        return _lexicalColumns
            .Where(c => !c.IsActive)
            .Select(c => c.Name)
            .ToArray();
    }

    private void UpdateLexicalSelectionLabel()
    {
        if (LexicalSelectionLabel == null)
            return;

        bool fr = IsFrenchUi();
        int activeForms = LexicalRows().Count(IsLexicalRowActive);
        int activeProps = _lexicalColumns.Count(c => c.IsActive);
        // With no properties known, the label is left empty rather than reading "0 of 0".
        LexicalSelectionLabel.Text = _lexicalColumns.Count == 0
            ? string.Empty
            : fr
                ? $"{activeForms} unité(s) actives · {activeProps} propriétés actives sur {_lexicalColumns.Count}"
                : $"{activeForms} active units · {activeProps} properties active of {_lexicalColumns.Count}";
    }

    /// <summary>
    /// Compiles a regex typed in the lexical toolbar. On an empty, too short or
    /// invalid pattern the status bar explains the problem and null is returned.
    /// </summary>
    private Regex? ParseLexicalRegex(string? raw)
    {
        bool fr = IsFrenchUi();
        // Null counts as empty. Surrounding spaces never reach the compiler.
        raw = raw?.Trim() ?? string.Empty;
        if (raw.Length == 0)
        {
            SetStatus(fr ? "Saisissez une expression régulière." : "Type a regular expression.");
            return null;
        }

        Regex? regex = TextObserver.Core.FormPattern.TryCompile(raw, _lastBuiltTable?.PropertiesName, out string? error, out string? tooShort);
        // The too-short check wins even when the pattern compiled.
        if (tooShort != null)
        {
            SetStatus(fr
                ? $"Expression trop courte : «{tooShort}» doit correspondre à au moins 2 caractères (dans « forme »)."
                : $"Pattern too short: “{tooShort}” would have to match at least 2 characters (in “form”).");
            return null;
        }

        if (regex == null)
        {
            // When no error text comes back, the raw pattern is shown instead.
            SetStatus((fr ? "Expression régulière invalide : " : "Invalid regular expression: ") + (error ?? raw));
            return null;
        }

        return regex;
    }

    private void LexicalRowsAdd_Click(object sender, RoutedEventArgs e) => ApplyLexicalRowsRegex(active: true);

    private void LexicalRowsRemove_Click(object sender, RoutedEventArgs e) => ApplyLexicalRowsRegex(active: false);

    private void LexicalColsAdd_Click(object sender, RoutedEventArgs e) => ApplyLexicalColsRegex(active: true);

    private void LexicalColsRemove_Click(object sender, RoutedEventArgs e) => ApplyLexicalColsRegex(active: false);

    /// <summary>Activates or deactivates the lexical-form rows the pattern matches. Status bar only, no modal dialog.</summary>
    private void ApplyLexicalRowsRegex(bool active)
    {
        bool fr = IsFrenchUi();
        if (ParseLexicalRegex(LexicalRowsRegexBox.Text) is not { } pattern)
            return;

        // Rows with no form cell never match.
        List<DataRowView> matched = LexicalRows()
            .Where(r => LexicalFormOf(r) is { } form && pattern.IsMatch(form))
            .ToList();
        if (matched.Count == 0)
        {
            SetStatus(fr ? "Aucune unité lexicale ne correspond à cette expression." : "No lexical unit matches this expression.");
            return;
        }

        SetLexicalRowsActive(matched, active);
        SetStatus(fr
            ? $"{matched.Count} unité(s) lexicale(s) {(active ? "activée(s)" : "désactivée(s)")}."
            : $"{matched.Count} lexical unit(s) {(active ? "activated" : "deactivated")}.");
    }

    /// <summary>Activates or deactivates the properties the pattern names. Status bar only, no modal dialog.</summary>
    private void ApplyLexicalColsRegex(bool active)
    {
        bool fr = IsFrenchUi();
        if (ParseLexicalRegex(LexicalColsRegexBox.Text) is not { } pattern)
            return;

        List<LexicalColumnChoice> matched = _lexicalColumns
            .Where(c => pattern.IsMatch(c.Name))
            .ToList();
        if (matched.Count == 0)
        {
            SetStatus(fr ? "Aucune propriété ne correspond à cette expression." : "No property matches this expression.");
            return;
        }

        // Only the choices change here. The analysis is not rerun until a recalculation is
        // requested.
        foreach (LexicalColumnChoice choice in matched)
            choice.IsActive = active;

        SetStatus(fr
            ? $"{matched.Count} propriété(s) {(active ? "activée(s)" : "désactivée(s)")}."
            : $"{matched.Count} propert(ies) {(active ? "activated" : "deactivated")}.");
    }

    /// <summary>
    /// The returned task is discarded, so the click returns before the recalculation finishes.
    /// </summary>
    private void LexicalUpdateCa_Click(object sender, RoutedEventArgs e) => _ = RecalculateFromLexicalTableAsync(animate: false);

    private void LexicalInterpolate_Click(object sender, RoutedEventArgs e) => _ = RecalculateFromLexicalTableAsync(animate: true);

    /// <summary>
    /// Recomputes the analysis from the checkbox states of the cloud table
    /// (rows) and of the properties list (columns).
    /// </summary>
    private async Task RecalculateFromLexicalTableAsync(bool animate)
    {
        bool fr = IsFrenchUi();
        if (_lastBuiltTable == null || _lastBuiltTable.Rows.Count == 0)
        {
            MessageBox.Show(this, fr ? "Reconstruisez d'abord le tableau lexical." : "Rebuild the lexical table first.",
                fr ? "Textométrie" : "Textometry", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Rows: the bound checkboxes drive the selection; a row without one
        // keeps its own flag.
        Dictionary<string, bool> rowState = new(StringComparer.Ordinal);
        // Keys are exact, case-sensitive forms. Blank or missing forms are skipped. If two grid
        // rows share a form, the later row's checkbox wins.
        foreach (DataRowView row in LexicalRows())
        {
            if (LexicalFormOf(row) is { } form && !string.IsNullOrWhiteSpace(form))
                rowState[form] = IsLexicalRowActive(row);
        }

        List<string> selectedSignatures = new(_lastBuiltTable.Rows.Count);
        foreach (VocabularyRow v in _lastBuiltTable.Rows)
        {
            // A row's state comes from its grid checkbox when the grid holds its signature, and
            // falls back to the row's own Selected flag otherwise. For example, with signatures a,
            // b and c and a grid showing only a (ticked) and b (unticked), the selection is a,
            // plus c if c.Selected is already true.
            bool active = rowState.TryGetValue(v.Signature, out bool flag) ? flag : v.Selected;
            if (active)
                selectedSignatures.Add(v.Signature);
        }

        // Columns: the inactive ones go to the removal field, comma-separated as its reader splits it.
        string[] inactiveColumns = InactiveLexicalColumns();
        int activeColumnCount = _lexicalColumns.Count - inactiveColumns.Length;
        // Columns are checked before rows. For example, 5 properties with 3 unticked leave 2
        // active, and the request is refused before the row count is looked at.
        if (activeColumnCount < 3)
        {
            MessageBox.Show(this, fr
                ? "Il faut conserver au moins trois propriétés lexicales : une d'axe colonne doit subsister."
                : "Keep at least three lexical properties: one column-axis property must remain.",
                fr ? "Valeurs insuffisantes" : "Insufficient values", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (selectedSignatures.Count < 3)
        {
            MessageBox.Show(this, fr
                ? "Il faut conserver au moins trois lignes (unités lexicales) dans tableau d'occurrences pour lancer le calcul AFC. Sélectionnez plus de lignes et recalculez."
                : "Keep at least three rows (lexical units) in the table of occurrences to run the CA. Select more rows and recalculate.",
                fr ? "Valeurs insuffisantes" : "Insufficient values", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The removal field is written only after both minimum checks pass, so a refused
        // recalculation leaves it as it was.
        ColsRemoveTextBox.Text = string.Join(",", inactiveColumns);

        HashSet<string> keep = new(selectedSignatures, StringComparer.Ordinal);
        // The decision is written back into Selected so that rows missing from the grid next time
        // fall back to this outcome.
        foreach (VocabularyRow v in _lastBuiltTable.Rows)
            v.Selected = keep.Contains(v.Signature);

        await RecalculateAsync(selectedSignatures, animate, inactiveColumns);
    }

    private string? CurrentPartitionAttribute => _partitionAttribute;

    /// <summary>
    /// The partition attribute for a corpus: the current selection when no
    /// corpus id is given, the stored limit attribute otherwise.
    /// </summary>
    private string? IndexPartitionAttribute(string? corpusId)
    {
        if (corpusId == null)
            return CurrentPartitionAttribute;

        return ReadLimitAttribute();
    }

    /// <summary>
    /// Tracks the solrabex the partition choices belong to, so only a new
    /// corpus triggers a rebuild.
    /// </summary>
    private void InputPath_Changed(object sender, TextChangedEventArgs e)
    {
        string path = InputPathTextBox.Text?.Trim() ?? string.Empty;
        // The same path in a different letter case is not a new corpus.
        if (string.Equals(path, _partitionSourcePath, StringComparison.OrdinalIgnoreCase))
            return;

        // A non-empty path that names nothing on disk, such as one still being typed, is ignored.
        // An empty path goes on and clears the partition state.
        if (path.Length > 0 && !File.Exists(path) && !Directory.Exists(path))
            return;

        // The attribute is cleared before the refresh so that a new corpus starts on its first
        // partition rather than one carried over from the previous corpus.
        _partitionSourcePath = path;
        _partitionAttribute = null;
        _lastSpecifResult = null;

        ForgetDrillCorpus();

        RefreshPartitionVariables();
    }

    /// <summary>
    /// The lexical-property toolbar field: every lexical property of a tagged XML
    /// corpus, a fixed "token" otherwise.
    /// </summary>
    private void RefreshLexicalProperties(string? source)
    {
        // Paths beginning with this literal are left alone, and the property list keeps its
        // current items.
        if ((InputPathTextBox.Text ?? string.Empty).StartsWith("<prefix>", StringComparison.OrdinalIgnoreCase))
            return;

        bool tagged = !string.IsNullOrWhiteSpace(source)
                      && File.Exists(source)
                      && CorpusFormatDetector.Detect(source) == CorpusFormat.Xml
                      && TreeTaggerPipeline.LooksTagged(source);
        IReadOnlyList<string> items = tagged ? TaggedProperty.Choices : new[] { "token" };

        string? current = PAttributeComboBox.SelectedItem as string;
        PAttributeComboBox.ItemsSource = items;
        // The current choice is kept if it is still offered, taking the list's own casing.
        // Otherwise "token" is selected.
        PAttributeComboBox.SelectedItem = current != null && items.Contains(current, StringComparer.OrdinalIgnoreCase)
            ? items.First(c => string.Equals(c, current, StringComparison.OrdinalIgnoreCase))
            : "token";
        PAttributeComboBox.ToolTip = tagged
            ? (IsFrenchUi()
                ? "Propriété lexicale du corpus étiqueté (forme, lemme, catégorie)."
                : "Lexical property of the tagged corpus (form, lemma, tag).")
            : (IsFrenchUi()
                ? "Ce corpus n'est pas étiqueté : seule la propriété « token » est disponible."
                : "This corpus is not tagged: only the “token” property is available.");
    }

    private void RefreshPartitionVariables()
    {
        bool fr = IsFrenchUi();

        string? path = InputPathTextBox.Text;
        string source = ResolveCorpusTextSource(path, false);
        IReadOnlyList<string> partitions = Array.Empty<string>();

        // A folder offers only "#text" as its partition.
        if (!string.IsNullOrWhiteSpace(source) && Directory.Exists(source))
        {
            partitions = new[] { "#text" };
        }
        else if (!string.IsNullOrWhiteSpace(source) && File.Exists(source))
        {
            partitions = CorpusFormatDetector.Detect(source) switch
            {
                CorpusFormat.Xml     => _corpusImportService.DetectXmlPartitionVariables(source),
                CorpusFormat.Alceste => _corpusImportService.DetectAlcestePartitionVariables(source),
                CorpusFormat.Lexico  => _corpusImportService.DetectLexicoPartitionVariables(source),
                _ => Array.Empty<string>()
            };
        }

        RefreshLexicalProperties(source);

        // Clearing and refilling Items and setting SelectedIndex raise SelectionChanged. The flag
        // makes those handlers return, so no partition change or recalculation fires while the
        // lists are rebuilt.
        _suspendPartitionEvents = true;
        try
        {
            // The top bar's field and its tab-local mirrors get the same choices.
            PartitionVarComboBox.Items.Clear();
            foreach (string attribute in partitions)
                PartitionVarComboBox.Items.Add(attribute);

            foreach (ComboBox mirror in PartitionMirrors())
            {
                if (mirror == null)
                    continue;

                mirror.Items.Clear();
                foreach (string attribute in partitions)
                    mirror.Items.Add(attribute);
            }

            bool hasPartitions = partitions.Count > 0;
            Visibility partitionVisible = hasPartitions
                ? Visibility.Visible
                : Visibility.Collapsed;
            PartitionVarPanel.Visibility = partitionVisible;
            PartitionPartsPanel.Visibility = partitionVisible;
            ResetPartitionPartsCombo();
            CoocTabPartitionPanel.Visibility = partitionVisible;
            ConcTabPartitionPanel.Visibility = partitionVisible;
            ResultsPartitionCombo.Visibility = partitionVisible;
            ResultsPartitionLabel.Visibility = partitionVisible;

            // Returning here still runs the finally block that lifts the suspension. The log line
            // below is skipped when there are no partitions.
            if (!hasPartitions)
            {
                _partitionAttribute = null;
                return;
            }

            string message = partitions.Count == 1
                ? (fr ? "Il importe ce corpus sans partition. Le seul attribut est " + partitions[0] + " ; l'attribut est complété par #text pour le reste de l'analyse."
                      : "This corpus is imported without a partition. The only attribute is " + partitions[0] + "; #text completes the attribute for the rest of the analysis.")
                : (fr ? "Le corpus courant dispose de plusieurs variables de partition ; choisissez librement laquelle utiliser, comme dans TXM."
                      : "The current corpus has several partition variables; choose freely which one to use, as in TXM.");
            PartitionVarComboBox.IsEnabled = true;
            PartitionVarComboBox.ToolTip = message;
            foreach (ComboBox mirror in PartitionMirrors())
            {
                if (mirror == null)
                    continue;

                mirror.IsEnabled = true;
                mirror.ToolTip = message;
            }

            // The previous attribute is kept if it is still offered, compared case-insensitively.
            // FindIndex gives -1 when it is gone, and Max turns that into 0, the first choice.
            int selectedIndex = _partitionAttribute == null
                ? 0
                : Math.Max(0, partitions
                    .ToList()
                    .FindIndex(v => string.Equals(v, _partitionAttribute, StringComparison.OrdinalIgnoreCase)));

            PartitionVarComboBox.SelectedIndex = selectedIndex;
            foreach (ComboBox mirror in PartitionMirrors())
            {
                if (mirror == null)
                    continue;

                mirror.SelectedIndex = selectedIndex;
            }

            // The handlers were suspended while SelectedIndex was set, so the field is updated
            // here by hand to match what is shown.
            _partitionAttribute = partitions[selectedIndex];
        }
        finally
        {
            _suspendPartitionEvents = false;
        }

        AppLog.Info($"Partitions disponibles pour ce corpus: {string.Join(", ", partitions)}.",
            $"Partition attributes available for this corpus: {string.Join(", ", partitions)}.",
            Category.InterfaceUtilisateur);
    }

    /// <summary>The tab-local partition fields that mirror the top bar's field.</summary>
    private System.Windows.Controls.ComboBox[] PartitionMirrors()
        => new[] { ResultsPartitionCombo, CoocTabPartitionCombo, ConcTabPartitionCombo };

    private void PartitionMirror_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suspendPartitionEvents
            || sender is not System.Windows.Controls.ComboBox box
            || box.SelectedItem is not string chosen)
            return;

        // Picking the value that is already current does nothing, which stops the mirrors and the
        // top field from bouncing a change back and forth.
        if (string.Equals(chosen, _partitionAttribute, StringComparison.OrdinalIgnoreCase))
            return;

        // A mirror only forwards a real change to the top bar's field, which drives the analysis.
        PartitionVarComboBox.SelectedItem = chosen;
    }

    private void ResultsPartitionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => PartitionMirror_SelectionChanged(sender, e);

    private void SyncPartitionMirrors(string? chosen)
    {
        _suspendPartitionEvents = true;
        try
        {
            foreach (ComboBox mirror in PartitionMirrors())
            {
                if (mirror != null && !ReferenceEquals(mirror.SelectedItem, chosen))
                    mirror.SelectedItem = chosen;
            }
        }
        finally
        {
            _suspendPartitionEvents = false;
        }
    }

    private async void PartitionVar_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suspendPartitionEvents)
            return;

        if (PartitionVarComboBox.SelectedItem is not string chosen)
            return;

        if (string.Equals(chosen, _partitionAttribute, StringComparison.OrdinalIgnoreCase))
            return;

        bool fr = IsFrenchUi();
        _partitionAttribute = chosen;
        SyncPartitionMirrors(chosen);
        ResetPartitionPartsCombo();
        // Cached token streams were built under the previous attribute. Clearing them makes later
        // loads use the new one.
        CorpusTokenStream.InvalidateCache();
        _lastSpecifResult = null;

        // Persist the partition onto the workspace manifest.
        if (_activeWorkspace != null)
        {
            _activeWorkspace.Manifest.PartitionAttribute = chosen;
            PersistWorkspaceSettings(null);
        }

        AppLog.Info($"Variable de partition : {chosen}.", $"Partition variable: {chosen}.", Category.InterfaceUtilisateur);
        SetStatus(fr
            ? "Partition : le corpus est recalculé avec « " + chosen + " »."
            : "Partition: the corpus is recalculated with “" + chosen + "”.");

        // The question is asked only when a result is on screen, and Yes is the default button.
        if (_lastResult != null)
        {
            bool recalculate = MessageBox.Show(
                this,
                fr
                    ? "Le corpus est partitionné avec « " + chosen + " » pour ce nouveau découpage.\nRelancer la CA maintenant sur ce corpus ?\nOui : relance le calcul.\nNon : les résultats affichés sont écartés (aucun langage recomposé)."
                    : "The corpus is partitioned with “" + chosen + "” for this new partition.\nRun the CA now on this corpus?\nYes: recompute.\nNo: discard the displayed results (no reassembled language).",
                fr ? "Textométrie" : "Textometry",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.Yes) == MessageBoxResult.Yes;

            if (recalculate)
                RunCurrentInputCa_Click(RunCaButton, new RoutedEventArgs());
        }

        // An already-loaded concordance re-runs so its results follow the new partition.
        if (ResultsTabControl.SelectedItem == ConcordanceTabItem
            && _concordanceAllRows.Count > 0
            && !string.IsNullOrWhiteSpace(_lastConcordanceQuery))
        {
            ConcordanceGo_Click(this, new RoutedEventArgs());
        }

        await Task.CompletedTask;
    }

    private void ResetPartitionPartsCombo()
    {
        bool fr = IsFrenchUi();

        // Items cannot be edited while ItemsSource is set, so the source is detached first.
        PartitionPartsCombo.ItemsSource = null;
        PartitionPartsCombo.Items.Clear();
        PartitionPartsCombo.Items.Add(fr ? "Tout" : "All");
        PartitionPartsCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Fills the parts drop-down with the distinct parts of the current corpus for
    /// the chosen partition attribute, each time it opens.
    /// </summary>
    private void PartitionPartsCombo_DropDownOpened(object sender, EventArgs e)
    {
        bool fr = IsFrenchUi();

        try
        {
            string? path = ResolveCorpusTextSource(InputPathTextBox.Text, false);
            if (string.IsNullOrWhiteSpace(path) || (!File.Exists(path) && !Directory.Exists(path)))
                return;

            // The stream is loaded again on every opening, so the list follows the current
            // attribute.
            CorpusTokenStream stream = CorpusTokenStream.Load(path, CurrentPartitionAttribute);
            HashSet<string> distinct = new(StringComparer.Ordinal);
            List<string> parts = new();
            // Parts keep the order of their first appearance. Duplicates (compared
            // case-sensitively) and empty names are dropped. For example, segments A, B, A and ""
            // give 2 parts: A and B.
            foreach (string name in stream.SegmentNames)
            {
                if (string.IsNullOrEmpty(name))
                    continue;

                if (distinct.Add(name))
                    parts.Add(name);
            }

            PartitionPartsCombo.Items.Clear();

            // Index 0 always holds a summary entry, so a real part starts at index 1.
            PartitionPartsCombo.Items.Add(fr
                ? $"{parts.Count} parties selon le découpage de « {CurrentPartitionAttribute ?? "—"} »"
                : $"{parts.Count} parts according to the « {CurrentPartitionAttribute ?? "—"} » partition");

            foreach (string part in parts)
                PartitionPartsCombo.Items.Add(part);

            PartitionPartsCombo.SelectedIndex = 0;
            PartitionPartsCombo.ToolTip = fr
                ? $"Chacune des {parts.Count} parties a une valeur connue de « {CurrentPartitionAttribute} » ; choisissez une partie cible pour restreindre le calcul AFC."
                : $"Each of the {parts.Count} parts has a known value for “{CurrentPartitionAttribute}”; pick a target part to restrict the CA computation.";
        }
        catch (Exception ex)
        {
            // Errors are only logged. The list keeps whatever items it held before.
            AppLog.Exception(ex, "Cannot read the partition parts for the Parties list.", "Toggle on the lexical-partitions tab to trace it.", Category.InterfaceUtilisateur);
        }
    }

    private void ApplyPartitionLanguage(bool fr)
    {
        PartitionPartsLabel.Text = fr ? "Parties" : "Parts";
        PartitionVarLabel.Text = fr ? "Variable de partition" : "Partition variable";
        PartitionVarComboBox.ToolTip = fr
            ? "Le corpus courant dispose de plusieurs variables de partition ; choisissez librement laquelle utiliser, comme dans TXM."
            : "The current corpus has several partition variables; choose freely which one to use, as in TXM.";
    }

    private void UpdateConcordanceFrequency(string? query, int totalMatches)
    {
        _lastConcordanceQuery = query;
        ConcordanceFrequencyValue.Text = totalMatches.ToString();
        // Specificities need both a query and at least one match.
        ConcordanceSpecificityButton.IsEnabled = totalMatches > 0 && !string.IsNullOrWhiteSpace(query);
    }

    private void ResetConcordanceFrequency()
    {
        _lastConcordanceQuery = null;
        ConcordanceFrequencyValue.Text = "-";
        ConcordanceSpecificityButton.IsEnabled = false;
    }

    private async void ConcordanceSpecificity_Click(object sender, RoutedEventArgs e)
    {
        bool fr = IsFrenchUi();
        // The query is captured before the await, so the computation uses the query that was
        // current at the click.
        string? query = _lastConcordanceQuery;
        if (string.IsNullOrWhiteSpace(query))
        {
            MessageBox.Show(fr ? "Lancez d'abord une concordance." : "Run a concordance first.",
                fr ? "Spécificités" : "Specificities", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ConcordanceSpecificityButton.IsEnabled = false;
        ShowLoadingOverlay(fr ? "Calcul des spécificités…" : "Computing specificities…");
        try
        {
            SpecificitesAnalysis? analysis = await ComputePatternSpecificitesAsync(query, fr, false);
            // Returning here still hides the overlay in finally.
            if (analysis == null)
                return;

            RenderSpecificitesAnalysis(analysis, fr);
            ResultsTabControl.SelectedItem = SpecificitesTabItem;
        }
        catch (Exception ex)
        {
            ShowOperationalError("Calcul des spécificités impossible.", "Specificity computation failed.", ex);
        }
        finally
        {
            HideLoadingOverlay();
            // The button is re-enabled from the query as it stands now, which may have changed
            // during the await.
            ConcordanceSpecificityButton.IsEnabled = !string.IsNullOrWhiteSpace(_lastConcordanceQuery);
        }
    }
}
