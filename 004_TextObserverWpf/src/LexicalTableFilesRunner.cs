/*
 * Offers a lexical-table export for a corpus file and writes it. OfferAsync finds the partition
 * variables, either given or detected, and picks the property list by whether the corpus looks
 * tagged. It shows the settings dialog, then passes the chosen partitions and properties to
 * WriteAsync, which runs LexicalTableSetBuilder.Build on a thread-pool task. ShowReport then
 * builds a modal summary window in code. OfferAsync returns null at every early exit: a missing
 * file, no partitions, or a cancelled or empty dialog. The fr flag switches every user-facing
 * string between French and English.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TextObserver.Core;

namespace TextObserver.Wpf;

/// <summary>The lexical-table files (partition x property crossing tables) offer. Opening a corpus, the settings
/// dialog lists the partition variables detected (or given) and the tag properties available (a single entry for an
/// untagged corpus); OK writes the export (<see cref="LexicalTableSetBuilder" />) and a report dialog offers to open
/// the output folder.</summary>
internal static class LexicalTableFilesRunner
{
    public static async Task<LexicalTableSetBuilder.Report?> OfferAsync(
        Window?               owner,
        string                corpusPath,
        string                defaultOutputDirectory,
        bool                  fr,
        IReadOnlyList<string>? partitions = null,
        string?               corpusName  = null)
    {
        // A blank path or a missing file returns null silently, with no message box.
        if (string.IsNullOrWhiteSpace(corpusPath) || !File.Exists(corpusPath)) return null;

        var importer  = new CorpusImportService();
        // Partitions passed in by the caller skip detection entirely; a non-null but empty list
        // still ends at the "no partition" message below.
        var detected  = partitions ?? importer.DetectXmlPartitionVariables(corpusPath);
        if (detected.Count == 0)
        {
            MessageBox.Show(owner,
                fr ? "Aucune variable de partition n'a ete detectee dans ce corpus." : "No partition variable was detected in this corpus.",
                fr ? "Tableaux lexicaux" : "Lexical tables",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        // Tagged corpora get every TaggedProperty choice; an untagged one gets only
        // TaggedProperty.None, so the dialog has a single property entry.
        IReadOnlyList<string> properties = TreeTaggerPipeline.LooksTagged(corpusPath)
            ? TaggedProperty.Choices
            : [TaggedProperty.None];

        // Because detected is non-empty here, FirstOrDefault always preselects a real partition,
        // alongside the None property.
        var dialog = new LexicalTablesDialog(
            detected, properties, detected.FirstOrDefault(), TaggedProperty.None, fr,
            defaultOutputDirectory, includeSubfolders: false, allowSubfolders: true)
        {
            Owner = owner
        };
        // ShowDialog returns a nullable bool, so comparing with true treats both false and null as
        // cancel.
        if (dialog.ShowDialog() != true || dialog.Choices.Count == 0) return null;

        // The dialog's choices are flattened into two separate case-insensitive distinct lists,
        // not passed as pairs. For example, (Author, Lemma), (Year, Lemma), (author, Pos) becomes
        // partitions [Author, Year] and properties [Lemma, Pos], and the builder receives those
        // two lists.
        var chosenPartitions = dialog.Choices.Select(c => c.Partition).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var chosenProperties = dialog.Choices.Select(c => c.Property).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // No cancellation is offered on this path. The await resumes on the WPF dispatcher
        // context, so ShowReport below runs on the UI thread.
        var report = await WriteAsync(corpusPath, chosenPartitions, chosenProperties, dialog.OutputDirectory,
            corpusName, CancellationToken.None);

        ShowReport(owner, report, dialog.OutputDirectory, fr);
        return report;
    }

    /// <summary>Runs the build off the UI thread.</summary>
    public static Task<LexicalTableSetBuilder.Report> WriteAsync(
        string                  corpusPath,
        IReadOnlyList<string>   partitions,
        IReadOnlyList<string>   properties,
        string                  outputDirectory,
        string?                 corpusName = null,
        CancellationToken       cancellationToken = default)
    {
        // The token goes both to Task.Run, so an already-cancelled token stops the delegate from
        // starting, and into Build itself for cancellation during the work.
        return Task.Run(
            () => LexicalTableSetBuilder.Build(
                new LexicalTableSetBuilder.Request(corpusPath, partitions, properties, outputDirectory, corpusName),
                cancellationToken: cancellationToken),
            cancellationToken);
    }

    /// <summary>Shows the written tables and any skipped (column, property) pairs, with a button opening the folder.</summary>
    public static void ShowReport(Window? owner, LexicalTableSetBuilder.Report report, string outputDirectory, bool fr)
    {
        var win = new Window
        {
            Title                 = fr ? "Tableaux lexicaux" : "Lexical tables",
            Width                 = 640,
            SizeToContent         = SizeToContent.Height,
            MaxHeight             = 560,
            ResizeMode            = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner                 = owner
        };
        win.SetResourceReference(Control.BackgroundProperty, "BgChromeBrush");
        win.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");

        // The headline picks one of three forms by file count: zero files gives a failure line,
        // one file the singular form, more files the plural form with the count. Both written
        // forms include ElapsedMs.
        var message = new TextBlock
        {
            Text = report.Files.Count == 0
                ? (fr ? "Aucun tableau lexical n'a pu etre ecrit :" : "No lexical table could be written:")
                : report.Files.Count == 1
                    ? (fr ? $"1 tableau lexical ecrit en {report.ElapsedMs} ms dans :" : $"1 lexical table written in {report.ElapsedMs} ms in:")
                    : (fr ? $"{report.Files.Count} tableaux lexicaux ecrits en {report.ElapsedMs} ms dans :" : $"{report.Files.Count} lexical tables written in {report.ElapsedMs} ms in:"),
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(14, 14, 14, 8)
        };
        message.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

        var lines = new List<string>();
        foreach (var file in report.Files)
            lines.Add($"  {Path.GetFileName(file.Path)}: {file.Rows} columns x {file.Columns} properties");
        // The skipped section, preceded by a blank line, is added only when at least one pair was
        // skipped, so a clean run shows just the file lines.
        if (report.Skipped.Count > 0)
        {
            lines.Add("");
            lines.Add(fr ? "Ignores :" : "Skipped:");
            foreach (var skipped in report.Skipped) lines.Add($"  {skipped.Partition} / {skipped.Property}: {skipped.Reason}");
        }
        // A read-only TextBox is used instead of a TextBlock so the lines can be selected and
        // copied; its fixed 240 height with auto scrollbars keeps long reports inside the window's
        // MaxHeight.
        var details = new TextBox
        {
            Text            = string.Join(Environment.NewLine, lines),
            IsReadOnly      = true,
            AcceptsReturn   = true,
            VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily      = new FontFamily("Consolas, Courier New, monospace"),
            FontSize        = 12,
            Height          = 240,
            Margin          = new Thickness(14, 0, 14, 8),
            Padding         = new Thickness(8, 6, 8, 6),
            BorderThickness = new Thickness(1)
        };
        details.SetResourceReference(Control.BackgroundProperty, "BgPanelBrush");
        details.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
        details.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");

        var dir = new TextBlock
        {
            Text         = outputDirectory,
            TextWrapping = TextWrapping.Wrap,
            FontSize     = 11,
            Margin       = new Thickness(14, 0, 14, 10)
        };
        dir.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

        var openFolder = new Button
        {
            Content   = fr ? "Ouvrir le dossier" : "Open folder",
            Padding   = new Thickness(14, 5, 14, 5),
            Margin    = new Thickness(0, 0, 8, 0),
            IsEnabled = Directory.Exists(outputDirectory)
        };
        openFolder.SetResourceReference(Control.BackgroundProperty, "BgPanelHoverBrush");
        openFolder.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
        openFolder.Click += (_, _) =>
        {
            // UseShellExecute lets the shell open a directory path. Any failure is caught and sent
            // to AppLog, so the click handler never lets an exception escape.
            try { Process.Start(new ProcessStartInfo { FileName = outputDirectory, UseShellExecute = true }); }
            catch (Exception ex) { AppLog.Exception(ex, "ui/lexical", "Re-throwing", "open output folder"); }
        };

        // Setting both IsDefault and IsCancel lets Enter and Escape each trigger this Close
        // button.
        var ok = new Button
        {
            Content         = fr ? "Fermer" : "Close",
            Padding         = new Thickness(14, 5, 14, 5),
            IsDefault       = true,
            IsCancel        = true,
            BorderThickness = new Thickness(0)
        };
        ok.SetResourceReference(Control.BackgroundProperty, "AccentBrush");
        // The foreground is a fixed white brush rather than a resource reference, so it does not
        // follow theme changes.
        ok.Foreground = Brushes.White;
        ok.Click += (_, _) => win.Close();

        var buttons = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin              = new Thickness(14, 0, 14, 14)
        };
        buttons.Children.Add(openFolder);
        buttons.Children.Add(ok);

        var panel = new StackPanel();
        panel.Children.Add(message);
        panel.Children.Add(details);
        panel.Children.Add(dir);
        panel.Children.Add(buttons);
        win.Content = panel;

        // The window is modal, so ShowReport, and the awaiting OfferAsync, return only after the
        // user closes it.
        win.ShowDialog();
    }
}
