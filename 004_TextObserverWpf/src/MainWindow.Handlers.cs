/*
 * Four click handlers forward to methods defined under other names, passing sender and event
 * arguments through unchanged. BuildIndexOnly_Click reads every indexing option from the controls,
 * builds the table on a worker thread, stores the unfiltered result and refreshes the lookup,
 * word-filter and lexical tabs from it. The grid handler sets up the lexical table's columns as
 * they are generated.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using TextObserver.Core;

namespace TextObserver.Wpf;

/// <summary>Handlers MainWindow.Controls wires whose bodies exist under other names, and the index-only build.</summary>
public partial class MainWindow
{
    private void RunCooccurrence_Click(object sender, RoutedEventArgs e) => CoocGo_Click(sender, e);

    private void RunSpecificites_Click(object sender, RoutedEventArgs e) => SpecifButton_OnClick(sender, e);

    private void CoocGraph_Click(object sender, RoutedEventArgs e) => CoocRecGraphButton_Click(sender, e);

    /// <summary>
    /// EnsureSpecifResultAsync returns void and handles its own errors, so nothing is awaited here.
    /// </summary>
    private void FormesSpecifRun_Click(object sender, RoutedEventArgs e) => EnsureSpecifResultAsync();

    /// <summary>
    /// Builds the lexical table of the current input with the indexing parameters, without the
    /// correspondence analysis, and shows it in the vocabulary tab.
    /// </summary>
    private async void BuildIndexOnly_Click(object sender, RoutedEventArgs e)
    {
        var fr = IsFrenchUi();
        ShowLoadingOverlay(fr ? Strings.MainStatusBuild : Strings.MainOverlayBuild);
        PushLoadingStep(fr ? Strings.MainStepPreparing : Strings.MainStepPreparingEn);
        try
        {
            var input = InputPathTextBox.Text;
            RegisterRecentCorpus(input);
            // Input starting with the prefix yields the remainder as corpus id; any other input
            // gives null, which BuildIndex and IndexPartitionAttribute both receive.
            var corpusId = input.StartsWith(Strings.MainCorpusIdPrefix, StringComparison.OrdinalIgnoreCase)
                ? input[Strings.MainCorpusIdPrefix.Length..]
                : null;
            // All control values are read here on the UI thread, because the lambda passed to
            // Task.Run must not touch WPF controls.
            var minFreq = ReadMinFrequency();
            var maxTerms = ReadMaxTerms();
            var sortMode = ReadSortMode();
            var reverse = ReverseSortCheckBox.IsChecked == true;
            var pAttr = ReadPAttribute();
            var limitStruct = ReadLimitStructure();
            var indexPartition = IndexPartitionAttribute(corpusId);
            var limitValues = ReadLimitValues();
            var limitExclude = ReadLimitExclude();
            var excludePunct = ReadExcludePunctuation();
            var built = await Task.Run(() => _legacyWorkflow.BuildIndex(
                input, minFreq, maxTerms, sortMode, reverse, corpusId, pAttr, limitStruct, indexPartition, limitValues, limitExclude, excludePunct));
            // The table is kept before row selection and column removal, so later filters start
            // from the full build.
            _lastBuiltTable = built;
            RebuildVocabLookup();
            RefreshWordFilterTab();
            var table = _legacyWorkflow.ApplySelectionAndColumnFilters(built, ReadRowsSelection(), ReadColumnsToRemove());
            // Only rows marked Selected are counted, so the reported row count reflects the
            // selection filter.
            int rows = table.Rows.Count(r => r.Selected);
            OutputTextBox.Text = fr
                ? Strings.MainIndexDoneFr(rows, table.ColumnNames.Count)
                : Strings.MainIndexDoneEn(rows, table.ColumnNames.Count);
            AppLog.Info(Strings.IndexDoneLog(rows, table.ColumnNames.Count), Strings.MainIndexDoneNEmis(rows, table.ColumnNames.Count), Strings.CatIndex);
            PopulateCloudLexicalTable();
            ResultsTabItem.IsSelected = true;
            CloudLexicalTab.IsSelected = true;
        }
        catch (Exception ex)
        {
            ShowOperationalError(Strings.CaAnalysisFailedTitle, Strings.MainCaAnalysisFailed, ex);
        }
        finally
        {
            HideLoadingOverlay();
        }
    }

    /// <summary>
    /// The lexical grid's columns come from a DataTable whose names may hold dots or slashes, so
    /// each is bound through the row indexer; only the check column is editable, and a click on
    /// its header ticks or unticks every row.
    /// </summary>
    private void CloudLexicalGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        if (e.Column is DataGridBoundColumn bound)
            bound.Binding = new Binding($"[{e.PropertyName}]") { Mode = e.PropertyType == typeof(bool) ? BindingMode.TwoWay : BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
        if (e.PropertyType != typeof(bool))
        {
            e.Column.IsReadOnly = true;
            return;
        }
        var header = new TextBlock { Text = e.PropertyName, Cursor = Cursors.Hand };
        header.MouseLeftButtonUp += (_, _) =>
        {
            var rows = LexicalRows().ToList();
            // If every row is active all are deactivated; otherwise all are activated, e.g. 2 of 3
            // active gives 3 active.
            SetLexicalRowsActive(rows, !rows.All(IsLexicalRowActive));
        };
        e.Column.Header = header;
        // Sorting is turned off so that a header click only toggles rows.
        e.Column.CanUserSort = false;
    }
}
