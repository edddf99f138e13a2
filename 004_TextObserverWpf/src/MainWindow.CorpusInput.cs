/*
 * Exports the 3D scatter view as an SVG file, picks the input corpus through a file dialog or a
 * recent-corpora list, and offers to clean a corpus file or folder before analysis. The export
 * projects each entry of _renderedPoints through the viewport camera, drops points that cannot be
 * placed, sorts the rest from far to near and writes the SVG markup from SvgRes_ fragments.
 * Browsing and recent selection both put the path in InputPathTextBox, record it through
 * LocalSettings and broadcast it with _collab. _suppressRecentSelection is shared between
 * RefreshRecentCorporaCombo and RecentCorpora_SelectionChanged so that rebuilding the combo does
 * not count as a user pick. The cleaning offers use BuildProactiveCleaningOptions and
 * FilterCleanableFindings together, and fall back to the original path if anything fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using SkiaSharp;
using TextObserver.Core;
using TextObserver.Wpf.Collaboration;

namespace TextObserver.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Writes nothing and only reports in OutputTextBox when there is no viewport, no rendered
    /// point, no confirmed file name or no projectable point.
    /// </summary>
    private void ExportViewportAsSvg(HelixViewport3D viewport, string defaultFileName)
    {
        if (viewport == null)
        {
            OutputTextBox.Text = IsFrenchUi() ? "❌ Aucun viewport 3D disponible." : "❌ No 3D viewport available.";
            return;
        }

        if (_renderedPoints.Count == 0)
        {
            OutputTextBox.Text = IsFrenchUi()
                ? "❌ Aucun point à exporter. Lancez d'abord une analyse sur un corpus."
                : "❌ No points to export. Please run an analysis first.";
            return;
        }

        var dlg = new SaveFileDialog
        {
            FileName = defaultFileName,
            Filter = Loc.FileDialogSvgFilter,
            DefaultExt = Loc.DefaultSvgExtension,
            AddExtension = true
        };

        if (dlg.ShowDialog() != true)
            return;

        // A viewport that has not been laid out has an ActualWidth or ActualHeight below 1, so a
        // 1200 by 800 frame is used instead; a 640.4 by 480.6 viewport gives 640 by 481.
        int svgW = (int)Math.Round(viewport.ActualWidth >= 1 ? viewport.ActualWidth : 1200);
        int svgH = (int)Math.Round(viewport.ActualHeight >= 1 ? viewport.ActualHeight : 800);

        var camera = viewport.Camera;
        // The camera position only serves to rank points by distance, so with no camera a fixed
        // point at Z = 10 is used.
        Point3D camPos = camera != null ? camera.Position : new Point3D(0, 0, 10);

        var projected = new List<(Point Sc, RenderedPoint P, double CamDist2)>(_renderedPoints.Count);
        foreach (var rp in _renderedPoints)
        {
            Point sc = Viewport3DHelper.Point3DtoPoint2D(viewport.Viewport, rp.Pos);
            // Only X is checked: a point whose projected X is NaN or infinite gets no screen
            // position and is skipped.
            if (double.IsNaN(sc.X) || double.IsInfinity(sc.X))
                continue;
            // Points that the frustum test rejects for the svgW by svgH frame are left out of the
            // SVG entirely.
            if (!IsPointInsideExportFrustum(sc, rp, svgW, svgH))
                continue;
            // The squared distance ranks points in the same order as the true distance and needs
            // no square root.
            projected.Add((sc, rp, (rp.Pos - camPos).LengthSquared));
        }

        // Sorting by descending distance writes far points first; SVG paints in document order, so
        // nearer circles end up on top.
        projected.Sort((a, b) => b.CamDist2.CompareTo(a.CamDist2));

        // The list can be empty here even though _renderedPoints was not, because every point was
        // filtered out above.
        if (projected.Count == 0)
        {
            OutputTextBox.Text = IsFrenchUi()
                ? "❌ Aucun point projetable dans le cadre actuel. Centrez la vue puis relancez l'export SVG."
                : "❌ No projectable point is visible in the current framing. Center the view and retry SVG export.";
            return;
        }

        string cBlue = SvgColor(Colors.RoyalBlue);
        string cBrick = SvgColor(Colors.IndianRed);

        var sb = new StringBuilder();
        sb.AppendLine(SvgRes_XmlHeader);
        // Width, height and viewBox all use the same size, so one SVG unit equals one pixel of the
        // projected viewport coordinates.
        sb.AppendLine($"{SvgRes_SvgOpen}{svgW}{SvgRes_WidthHeight}{svgH}{SvgRes_ViewBoxOpen}{svgW}{SvgRes_Space}{svgH}{SvgRes_SvgOpenRest}");
        sb.AppendLine(SvgRes_RectWhite);
        sb.AppendLine(SvgRes_DefsOpen);
        // The clip path has the same svgW by svgH size, so content is cut at the frame edge.
        sb.AppendLine($"{SvgRes_ClipPathPre}{svgW}{SvgRes_WidthHeight}{svgH}{SvgRes_ClipRest}");
        sb.AppendLine(SvgRes_DefsClose);
        sb.AppendLine($"{SvgRes_ContentGroupOpen}{svgW}{SvgRes_WidthHeight}{svgH}{SvgRes_ContentGroupRest}");
        sb.AppendLine($"{SvgRes_PointsGroupStart}");

        // In bar mode each point gets a stem from its foot on the Y = 0 plane to its own position.
        // Row stems use blue, column stems use brick red, and each set goes in its own group.
        if (_isBarMode)
        {
            sb.AppendLine($"{SvgRes_VerticalLinesStart}{cBlue}{SvgRes_VerticalLinesMid}");
            foreach (var item in projected.Where(p => p.P.IsRow))
            {
                Point sc = item.Sc;
                RenderedPoint rp = item.P;
                // The foot keeps the point's X and Z and sets Y to 0; for example, (2, 5, 1) has
                // its foot at (2, 0, 1).
                Point baseSc = Viewport3DHelper.Point3DtoPoint2D(viewport.Viewport,
                    new Point3D(rp.Pos.X, 0, rp.Pos.Z));
                // The foot is projected separately and can fail even when the point itself
                // projected, so it gets its own check.
                if (double.IsNaN(baseSc.X) || double.IsInfinity(baseSc.X))
                    continue;
                // The foot's screen coordinates are written first, then the point's screen
                // coordinates, so the stem starts at Y = 0.
                sb.AppendLine($"{SvgRes_VCircle}{FormatCoord(baseSc.X)}{SvgRes_CyComma}{FormatCoord(baseSc.Y)}{SvgRes_R3}{FormatCoord(sc.X)}{SvgRes_ComaComma}{FormatCoord(sc.Y)}{SvgRes_SvgClose}");
            }

            sb.AppendLine(SvgRes_GroupClose);
            sb.AppendLine($"{SvgRes_RedCirclesStart}{cBrick}{SvgRes_RedCirclesMid}");
            foreach (var item in projected.Where(p => !p.P.IsRow))
            {
                Point sc = item.Sc;
                RenderedPoint rp = item.P;
                Point baseSc = Viewport3DHelper.Point3DtoPoint2D(viewport.Viewport,
                    new Point3D(rp.Pos.X, 0, rp.Pos.Z));
                if (double.IsNaN(baseSc.X) || double.IsInfinity(baseSc.X))
                    continue;
                sb.AppendLine($"{SvgRes_VCircle}{FormatCoord(baseSc.X)}{SvgRes_CyComma}{FormatCoord(baseSc.Y)}{SvgRes_R3}{FormatCoord(sc.X)}{SvgRes_ComaComma}{FormatCoord(sc.Y)}{SvgRes_SvgClose}");
            }

            sb.AppendLine(SvgRes_GroupClose);
        }

        // Row circles are written in every mode and after the stems, so they are drawn over the
        // stems; they keep the far-to-near order from the sort.
        sb.AppendLine($"{SvgRes_RowCirclesStart}{cBlue}{SvgRes_SvgOpenRest}");
        foreach (var item in projected.Where(p => p.P.IsRow))
        {
            Point sc = item.Sc;
            sb.AppendLine($"{SvgRes_CxOpen}{FormatCoord(sc.X)}{SvgRes_CxCyComma}{FormatCoord(sc.Y)}{SvgRes_RTail}");
        }

        sb.AppendLine(SvgRes_GroupClose);
        sb.AppendLine($"{SvgRes_ColCirclesStart}{cBrick}{SvgRes_SvgOpenRest}");
        foreach (var item in projected.Where(p => !p.P.IsRow))
        {
            Point sc = item.Sc;
            // Column circles end with a different closing fragment than row circles but use the
            // same coordinate layout.
            sb.AppendLine($"{SvgRes_CxOpen}{FormatCoord(sc.X)}{SvgRes_CxCyComma}{FormatCoord(sc.Y)}{SvgRes_CtxEnd}");
        }

        sb.AppendLine(SvgRes_GroupClose);

        string cBlack = SvgColor(Colors.Black);
        // Labels come after every circle group, so text is drawn above the markers. Row labels are
        // size 12 bold and column labels size 13 italic.
        AppendSvgScatterPlotText(true, Loc.SvgLegendRowPoint, cBlack, 12, Loc.AxisBold);
        AppendSvgScatterPlotText(false, Loc.SvgLegendColPoint, cBlack, 13, Loc.AxisItalic);

        sb.AppendLine(SvgRes_SvgFooter);
        sb.AppendLine(SvgRes_NewlineAfterClose);

        // UTF8Encoding(false) writes UTF-8 with no byte-order mark, and WriteAllText replaces any
        // existing file at that path.
        File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(false));
        OutputTextBox.Text = (IsFrenchUi() ? "💾 Exportation SVG : " : "💾 SVG exported to : ") + dlg.FileName;

        // The labels of one side (rows or columns) as an SVG text group.
        void AppendSvgScatterPlotText(bool isRow, string legend, string color, int size, string weight)
            => AppendLabelGroup(sb, projected, viewport, isRow, legend, color, size, weight);
    }
    /// <summary>
    /// After a file is chosen, the steps run in this order: set the text box, record the path as
    /// recent, broadcast it, refresh the partition variables, then offer a workspace.
    /// </summary>
    private void BrowseInput_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Loc.BrowseFilterCorpus,
            CheckFileExists = true
        };

        if (dlg.ShowDialog(this) == true)
        {
            InputPathTextBox.Text = dlg.FileName;
            RegisterRecentCorpus(dlg.FileName);
            _collab.BroadcastCorpusAsync(InputPathTextBox.Text);
            RefreshPartitionVariables();
            OfferWorkspaceForCorpus(dlg.FileName);
        }
    }

    // ── Corpus récents ────────────────────────────────────────────────

    private void LoadRecentCorporaIntoUi()
    {
        // Fills the combo from the saved list without checking the entries; missing files are only
        // marked in the display.
        RefreshRecentCorporaCombo(LocalSettings.LoadRecentCorpora());
    }

    /// <summary>
    /// Blank paths, any path starting with "http" in any letter case, and files that do not exist
    /// are never added to the recent list.
    /// </summary>
    private void RegisterRecentCorpus(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.StartsWith("http", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            return;
        // AddRecentCorpus returns the updated list, which is used directly to rebuild the combo.
        RefreshRecentCorporaCombo(LocalSettings.AddRecentCorpus(path));
    }

    /// <summary>
    /// Rebuilds the combo from scratch on each call, so any selection is lost.
    /// </summary>
    private void RefreshRecentCorporaCombo(List<string> paths)
    {
        if (RecentCorporaComboBox == null) return;
        // Setting ItemsSource and SelectedIndex below raises SelectionChanged; the flag makes that
        // handler ignore those events. The finally block clears it even if the rebuild throws.
        _suppressRecentSelection = true;
        try
        {
            bool fr = IsFrenchUi();
            var items = paths.Select(p =>
            {
                bool missing = !File.Exists(p);
                // The display shows the file name, then a separator, then its parent folder name;
                // C:\data\novels\a.txt shows "a.txt", the separator, and "novels".
                string display = Path.GetFileName(p) + Loc.SeparatorPathFolder + Path.GetFileName(Path.GetDirectoryName(p) ?? Loc.EmptyDirectoryName);
                if (missing) display = (fr ? Loc.MissingPrefix_Fr : Loc.MissingPrefix_En) + display;
                return new RecentCorpusItem(p, display, p, missing);
            }).ToList();

            RecentCorporaComboBox.DisplayMemberPath = Loc.DisplayMemberPathRecentCorpus;
            RecentCorporaComboBox.ItemsSource = items;
            // Leaving no item selected means that choosing any entry, including the one last used,
            // raises SelectionChanged again.
            RecentCorporaComboBox.SelectedIndex = -1;
            // The whole panel is hidden while the list is empty.
            RecentCorporaPanel.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            var style = new Style(typeof(ComboBoxItem));
            // Each item's tooltip is bound to its full path, since the display text shows only the
            // file and folder names.
            style.Setters.Add(new Setter(ToolTipProperty, new System.Windows.Data.Binding(Loc.BindingPathFullPath)));
            RecentCorporaComboBox.ItemContainerStyle = style;
            RecentCorporaComboBox.ToolTip = fr ? Loc.ToolTip_RecentCorporaFr : Loc.ToolTip_RecentCorpora;
        }
        finally
        {
            _suppressRecentSelection = false;
        }
    }

    private void RecentCorpora_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressRecentSelection) return;
        // Selections cleared by RefreshRecentCorporaCombo leave SelectedItem null and end here.
        if (RecentCorporaComboBox?.SelectedItem is not RecentCorpusItem item) return;

        // For a missing file, the user chooses whether to drop it from the list. The default
        // button is No, and either answer rebuilds the combo, which also clears the selection.
        if (!File.Exists(item.FullPath))
        {
            bool fr = IsFrenchUi();
            var answer = MessageBox.Show(
                this,
                fr ? Loc.MessageFileMissing_Fr + item.FullPath + Loc.MessageFileMissing_FrSuffix : Loc.MessageFileMissing_En + item.FullPath + Loc.MessageFileMissing_EnSuffix,
                fr ? Loc.TitleRecentCorpora_Fr : Loc.TitleRecentCorpora_En,
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer == MessageBoxResult.Yes)
                RefreshRecentCorporaCombo(LocalSettings.RemoveRecentCorpus(item.FullPath));
            else
                RefreshRecentCorporaCombo(LocalSettings.LoadRecentCorpora());
            SetStatus(fr ? Loc.Status_RecentCorpusMissing_Fr : Loc.Status_RecentCorpusMissing_En);
            return;
        }

        InputPathTextBox.Text = item.FullPath;
        // Registering again updates the saved list, and the rebuild it triggers runs under the
        // suppression flag.
        RegisterRecentCorpus(item.FullPath);
        _collab.BroadcastCorpusAsync(item.FullPath);
    }

    // Propose, SEULEMENT SI nécessaire, un nettoyage du corpus à l'entrée (fichier
    // unique). Sinon (propre) renvoie le chemin tel quel. Réutilise
    // CorpusCleanerService.
    private string OfferCleaningIfNeeded(string path)
    {
        bool fr = IsFrenchUi();
        try
        {
            // Options are built before the analysis because findings are filtered by them; a
            // .tokens file gets different options.
            var options = BuildProactiveCleaningOptions(path);
            var report = CorpusCleanerService.AnalyzeFile(path);
            var findings = FilterCleanableFindings(report, options);
            if (findings.Count == 0) return path;

            // Only the first six findings are listed, each as a bullet with the rule label
            // followed by its count.
            string list = string.Join(Environment.NewLine, findings.Take(6).Select(f => Loc.FindingBullet + CleaningRuleLabel(f.RuleId, fr) + Loc.FindingSuffix_CountRaw + f.Count));
            string message = fr
                ? Loc.MessageCleaningChoice_Fr(Path.GetFileName(path), Environment.NewLine, list, Environment.NewLine, Environment.NewLine)
                : Loc.MessageCleaningChoice_En(Path.GetFileName(path), Environment.NewLine, list, Environment.NewLine, Environment.NewLine);

            if (MessageBox.Show(this, message, fr ? Loc.TitleCleaningCorpus_Fr : Loc.TitleCleaningCorpus_En,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return path;

            // The path returned by CleanFile replaces the original one for the rest of the
            // analysis.
            string output = CorpusCleanerService.CleanFile(path, options);
            SetStatus(fr ? Loc.Status_CorpusCleaned_Fr + Path.GetFileName(output) : Loc.Status_CorpusCleaned_En + Path.GetFileName(output));
            return output;
        }
        catch
        {
            return path; // nettoyage non bloquant : on continue avec le fichier d'origine
        }
    }

    // Idem pour un DOSSIER : dénombre les anomalies détectées règle par règle sur
    // l'ensemble des fichiers, propose un nettoyage groupé, et écrit d'un coup les
    // versions nettoyées dans un dossier frère, puis bascule sur ce nouveau chemin
    // pour l'analyse. Le dossier d'origine n'est jamais modifié.
    private string OfferFolderCleaningIfNeeded(string folderPath)
    {
        bool fr = IsFrenchUi();
        try
        {
            // Only files directly inside the folder are considered; subfolders are ignored.
            var files = Directory.GetFiles(folderPath, Loc.AllFilesGlob, SearchOption.TopDirectoryOnly);
            if (files.Length == 0) return folderPath;

            // Passe 1 : recense les fichiers nécessitant un nettoyage ET agrège les
            // compteurs par règle (ex. « Tabulation : 1 843 cas »).
            var counts = new Dictionary<string, int>();
            var affected = new List<string>();
            foreach (var f in files)
            {
                var opts = BuildProactiveCleaningOptions(f);
                var rep = CorpusCleanerService.AnalyzeFile(f);
                var cleanable = FilterCleanableFindings(rep, opts);
                if (cleanable.Count == 0) continue;
                affected.Add(f);
                foreach (var fnd in cleanable)
                    counts[fnd.RuleId] = counts.TryGetValue(fnd.RuleId, out var c) ? c + fnd.Count : fnd.Count;
            }
            if (affected.Count == 0) return folderPath;

            // The message lists the six rules with the highest totals, in descending order.
            string list = string.Join(Environment.NewLine,
                counts.OrderByDescending(kv => kv.Value).Take(6)
                      .Select(kv => Loc.FindingBullet + CleaningRuleLabel(kv.Key, fr) + Loc.FindingSuffix_CountRaw + kv.Value));

            string message = fr
                ? Loc.MessageFolderCleaningChoice_Fr(affected.Count, files.Length, Environment.NewLine, list, Environment.NewLine, Environment.NewLine)
                : Loc.MessageFolderCleaningChoice_En(affected.Count, files.Length, Environment.NewLine, list, Environment.NewLine, Environment.NewLine);

            if (MessageBox.Show(this, message, fr ? Loc.TitleCleaningCorpus_Fr : Loc.TitleCleaningCorpus_En,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return folderPath;

            // Passe 2 : écrit d'un coup les versions nettoyées ; les fichiers non
            // nettoyés sont recopiés tels quels pour que le dossier analysé reste
            // complet. Le dossier d'origine n'est jamais touché.
            string outDir = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Loc.FolderCleanedSuffix;
            // The output folder name is the input path with any trailing separators removed plus a
            // suffix, so C:\corpus\ and C:\corpus give the same folder next to the original.
            // CreateDirectory does nothing if that folder already exists.
            Directory.CreateDirectory(outDir);

            // The set is built from the same strings returned by GetFiles, and the
            // case-insensitive comparison follows Windows path rules.
            var affectedSet = new HashSet<string>(affected, StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                var dest = Path.Combine(outDir, Path.GetFileName(f));
                // Files that need cleaning are written cleaned to the new folder; the others are
                // copied over any earlier copy, so the folder has the same file names as the
                // source.
                if (affectedSet.Contains(f))
                    CorpusCleanerService.CleanFile(f, BuildProactiveCleaningOptions(f), dest);
                else
                    File.Copy(f, dest, overwrite: true);
            }

            SetStatus(fr ? Loc.Status_FolderCorpusCleaned_Fr + outDir : Loc.Status_FolderCorpusCleaned_En + outDir);
            return outDir;
        }
        catch
        {
            return folderPath; // nettoyage non bloquant : on continue avec le dossier d'origine
        }
    }

    // Options de nettoyage proactif. Pour .tokens, on ne retire PAS les tabulations
    // (structurelles du format).
    private static CleaningOptions BuildProactiveCleaningOptions(string path)
    {
        // Tab removal and ampersand replacement are turned off only for .tokens files. Less-than
        // and at-sign replacement are off for every file, so findings for those rules are never
        // offered.
        bool isTokens = path.EndsWith(Loc.TokensExtension, StringComparison.OrdinalIgnoreCase);
        return new CleaningOptions
        {
            RemoveTabs = !isTokens,
            ReplaceAmpersand = !isTokens,
            ReplaceLessThan = false,
            ReplaceCopyright = true,
            ReplaceTrademark = true,
            ReplaceAtSymbol = false,
            ReplaceParagraphSign = true,
            RemoveSpecialChars = true
        };
    }

    // Anomalies réellement nettoyables selon les options choisies (les règles
    // désactivées — ex. ampersand en .tokens — n'apparaissent pas « résolues »).
    private static System.Collections.Generic.List<CleaningFinding> FilterCleanableFindings(CleaningReport report, CleaningOptions o)
        => report.Findings.Where(f =>
               (f.RuleId == Loc.RuleId_Tabs && o.RemoveTabs)
            || (f.RuleId == Loc.RuleId_Ampersand && o.ReplaceAmpersand)
            || (f.RuleId == Loc.RuleId_LessThan && o.ReplaceLessThan)
            || (f.RuleId == Loc.RuleId_Copyright && o.ReplaceCopyright)
            || (f.RuleId == Loc.RuleId_Trademark && o.ReplaceTrademark)
            || (f.RuleId == Loc.RuleId_AtSymbol && o.ReplaceAtSymbol)
            || (f.RuleId == Loc.RuleId_ParagraphSign && o.ReplaceParagraphSign)
            || (f.RuleId == Loc.RuleId_SpecialZones && o.RemoveSpecialChars)).ToList();
}
