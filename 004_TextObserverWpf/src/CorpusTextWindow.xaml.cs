/*
 * Shows a text corpus loaded from a file, the clipboard or the main window's current corpus, and
 * highlights each literal occurrence of a search term. Every load goes through LoadText, which
 * resets the search state and redraws. RunSearch fills _hits with offsets into _rawText, and
 * RenderDocument rebuilds the whole FlowDocument from _rawText and _hits whenever text, the
 * current hit or the font size changes. Moving to a hit converts its raw offset with
 * RenderedOffset, because rendering drops trailing '\r' characters and replaces each '\n' with
 * CorpusNewline, and then walks the document's text with GetTextPointerAtOffset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Win32;
using TextObserver.Core;

namespace TextObserver.Wpf;

/// <summary>
/// Fenêtre de lecture et analyse de corpus textuel.
/// Affiche le texte avec recherche par mot-clé et surlignage des occurrences.
/// </summary>
public partial class CorpusTextWindow : Window
{
    // Func fournie par MainWindow pour obtenir le corpus courant ("My corpus")
    public Func<(string path, string partition)?>? CurrentCorpus { get; set; }

    // Texte brut du corpus (pas de HTML)
    private string _rawText = string.Empty;

    // Résultats de recherche : liste de (start_offset, length)
    private readonly List<(int Start, int Length)> _hits = new();
    /// <summary>
    /// Index into _hits of the hit painted with CurrentHitBrush; it is -1 whenever _hits is empty
    /// and is set to 0 after a search that finds anything.
    /// </summary>
    private int _currentHit = -1;

    // Brushes pour surlignage
    private static readonly Brush HitBrush        = new SolidColorBrush(Color.FromRgb(0xC9, 0x9B, 0x00));
    private static readonly Brush CurrentHitBrush = new SolidColorBrush(Color.FromRgb(0xE8, 0x11, 0x23));
    private static readonly Brush HitFgBrush      = new SolidColorBrush(Color.FromRgb(0x12, 0x14, 0x1F));
    private static readonly Brush NormalFgBrush   = new SolidColorBrush(Color.FromRgb(0xD4, 0xDD, 0xF5));

    /// <summary>
    /// Freezing makes the shared static brushes immutable, so every Run in every instance of this
    /// window can reuse them without change notifications.
    /// </summary>
    static CorpusTextWindow()
    {
        HitBrush.Freeze(); CurrentHitBrush.Freeze(); HitFgBrush.Freeze(); NormalFgBrush.Freeze();
    }

    // ---------------------------------------------------------------
    public CorpusTextWindow(string? initialText = null, string? initialSearch = null)
    {
        // Must run first: ApplyLanguage and LoadText write to named controls that only exist after
        // the XAML is loaded.
        InitializeComponent();
        ApplyLanguage(MainWindow.IsFrenchUiStatic());
        if (!string.IsNullOrEmpty(initialText)) LoadText(initialText);
        // The search is deferred to Loaded so that it, and the scroll to the first hit, happen
        // once the window is shown.
        if (!string.IsNullOrEmpty(initialSearch)) { SearchBox.Text = initialSearch; Loaded += (_, _) => RunSearch(); }

        // Bouton "My corpus" : auto-chargement au démarrage si aucun texte fourni
        if (string.IsNullOrEmpty(initialText))
            Loaded += (_, _) => TryLoadCurrentCorpus(silent: true);
    }

    // ---------------------------------------------------------------
    // BOUTON "MY CORPUS" — charge le corpus + segmentation courants
    // ---------------------------------------------------------------
    private void MyCorpus_Click(object sender, RoutedEventArgs e) => TryLoadCurrentCorpus(silent: false);

    /// <summary>
    /// With silent set (the automatic call on Loaded), a missing corpus or a read failure shows no
    /// message box, though a failure still updates the footer.
    /// </summary>
    private async void TryLoadCurrentCorpus(bool silent)
    {
        bool fr = MainWindow.IsFrenchUiStatic();
        // An unset CurrentCorpus, a null result and a blank path are all treated as having no
        // corpus.
        var info = CurrentCorpus?.Invoke();
        if (info is null || string.IsNullOrWhiteSpace(info.Value.path))
        {
            if (!silent)
            {
                MessageBox.Show(this,
                    fr ? LanguageService.CorpusNoMyCorpus : LanguageService.CorpusNoMyCorpusEn,
                    fr ? LanguageService.CorpusVoirLeCorpus : LanguageService.CorpusVoirLeCorpusEn,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return;
        }

        // Disabled while loading so a second click cannot start an overlapping load; the finally
        // block re-enables it on success and on failure.
        MyCorpusButton.IsEnabled = false;
        FooterLabel.Text = fr ? LanguageService.CorpusDecoupagePartition : LanguageService.CorpusDecoupagePartitionEn;
        try
        {
            // Build runs on a thread-pool thread with a limit of 2,000,000. The await resumes on
            // the UI thread, so LoadText and FooterLabel can be touched directly.
            var (path, partition) = info.Value;
            // 2 MB max
            var result = await System.Threading.Tasks.Task.Run(
                () => CorpusReferenceText.Build(path, partition, 2_000_000));
            LoadText(result.Text);
            var fileName = System.IO.Path.GetFileName(path);
            // Truncated selects the message that also reports TotalSegments, showing how many
            // segments were left out.
            FooterLabel.Text = result.Truncated
                ? (fr
                    ? $"{fileName} — {result.SegmentCount:N0} textes_r chargés ({result.TotalSegments:N0} au total, limite atteinte)"
                    : $"{fileName} — {result.SegmentCount:N0} texts_r loaded ({result.TotalSegments:N0} total, limit reached)")
                : (fr
                    ? $"{fileName} — {result.SegmentCount:N0} texts_r loaded"
                    : $"{fileName} — {result.SegmentCount:N0} texts_r loaded");
        }
        catch (Exception ex)
        {
            // Any exception from Build or LoadText ends here; the previously shown text stays in
            // place.
            FooterLabel.Text = fr ? LanguageService.CorpusErreurLecture : LanguageService.CorpusErreurLectureEn;
            if (!silent)
                MessageBox.Show(this,
                    (fr ? LanguageService.CorpusErreurLectureMyCorpus : LanguageService.CorpusErreurLectureMyCorpusEn) + ex.Message,
                    fr ? LanguageService.CorpusVoirLeCorpus : LanguageService.CorpusVoirLeCorpusEn,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            MyCorpusButton.IsEnabled = true;
        }
    }

    // ---------------------------------------------------------------
    // NAVIGATION PAGE PAR PAGE
    // ---------------------------------------------------------------
    private void NextPage_Click(object sender, RoutedEventArgs e) => ScrollByPage(1);
    private void PrevPage_Click(object sender, RoutedEventArgs e) => ScrollByPage(-1);

    /// <summary>
    /// Moves by one viewport height. For example, offset 300 and viewport 400 going back gives
    /// -100, which Math.Max clamps to 0.
    /// </summary>
    private void ScrollByPage(int direction)
    {
        double currentOffset = TextViewer.VerticalOffset;
        double newOffset = currentOffset + direction * TextViewer.ViewportHeight;
        TextViewer.ScrollToVerticalOffset(Math.Max(0, newOffset));
    }

    // ---------------------------------------------------------------
    // APPLIQUER LA LANGUE CHARGÉE
    // ---------------------------------------------------------------
    private void ApplyLanguage(bool fr)
    {
        // Called once from the constructor; later loads overwrite Title and FooterLabel with file
        // or corpus details.
        Title = fr ? LanguageService.CorpusTitre : LanguageService.CorpusTitreEn;
        FooterLabel.Text = fr ? LanguageService.CorpusFooter : LanguageService.CorpusFooterEn;
    }

    // ---------------------------------------------------------------
    // OUVRIR FICHIER
    // ---------------------------------------------------------------
    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        bool fr = MainWindow.IsFrenchUiStatic();
        var dlg = new OpenFileDialog
        {
            Title  = fr ? LanguageService.CorpusOuvrirFichier : LanguageService.CorpusOuvrirFichierEn,
            Filter = LanguageService.CorpusFiltreTout,
        };
        // ShowDialog returns a nullable bool, and anything but true (cancel or close) loads
        // nothing.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Read failures such as a locked or missing file go to the catch, and the current text
            // is kept.
            string text = File.ReadAllText(dlg.FileName, DetectEncoding(dlg.FileName));
            LoadText(text);
            // The window title gets the file name appended, while the footer shows the full path.
            Title = fr
                ? $"{LanguageService.CorpusTitre}0 — {Path.GetFileName(dlg.FileName)}"
                : $"{LanguageService.CorpusTitreEn} — {Path.GetFileName(dlg.FileName)}";
            FooterLabel.Text = dlg.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show((fr ? LanguageService.CorpusErreurOuverture : LanguageService.CorpusErreurOuvertureEn) + ex.Message,
                fr ? LanguageService.CorpusTitre : LanguageService.CorpusTitreEn, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void PasteText_Click(object sender, RoutedEventArgs e)
    {
        bool fr = MainWindow.IsFrenchUiStatic();
        // An empty clipboard or one without text yields an empty string, so the current text is
        // kept and only a message is shown.
        string? text = System.Windows.Clipboard.GetText();
        if (string.IsNullOrEmpty(text))
        {
            MessageBox.Show(fr ? LanguageService.CorpusPresse : LanguageService.CorpusPresseEn,
                fr ? LanguageService.CorpusPasser : LanguageService.CorpusPasserEn,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        LoadText(text);
        FooterLabel.Text = fr ? LanguageService.CorpusPresseMsg : LanguageService.CorpusPresseMsgEn;
    }

    // Détection d'encodage : BOM, sinon UTF-8
    private static Encoding DetectEncoding(string path)
    {
        // Only the first four bytes are read. A shorter file leaves the rest of the array at zero,
        // which matches none of the UTF-8, UTF-16 little-endian or UTF-16 big-endian byte order
        // marks tested below, so such files fall back to UTF-8.
        using var fs = File.OpenRead(path);
        var bom = new byte[4];
        fs.Read(bom, 0, 4);
        if (bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF) return Encoding.UTF8;
        if (bom[0] == 0xFF && bom[1] == 0xFE) return Encoding.Unicode;
        if (bom[0] == 0xFE && bom[1] == 0xFF) return Encoding.BigEndianUnicode;
        return Encoding.UTF8;
    }

    /// <summary>
    /// Hits are cleared because their offsets refer to the previous text and would mark the wrong
    /// characters in the new one.
    /// </summary>
    private void LoadText(string text)
    {
        _rawText = text;
        _hits.Clear();
        _currentHit = -1;
        HitCountLabel.Text = "0";
        RenderDocument([], -1);
        bool fr = MainWindow.IsFrenchUiStatic();
        // The line count is the number of '\n' plus one, so "a\nb" counts 2 and a trailing newline
        // adds an empty line. The character count includes any '\r'.
        CharCountLabel.Text = fr ? $"{text.Length:N0}{LanguageService.CorpusCaracteres}{text.Split('\n').Length:N0}{LanguageService.CorpusLignes}" : $"{text.Length:N0}{LanguageService.CorpusCaracteres}{text.Split('\n').Length:N0}{LanguageService.CorpusLignesEn}";
    }

    // ---------------------------------------------------------------
    // RENDU DU DOCUMENT AVEC SURLIGNAGE
    // ---------------------------------------------------------------
    private void RenderDocument(List<(int Start, int Length)> hits, int currentIdx)
    {
        // Construire le FlowDocument complet, puis l'affecter une seule fois à TextViewer
        var doc = new FlowDocument
        {
            LineHeight    = 22,
            PagePadding   = new Thickness(0),
        };

        // The font size is read at render time, so a slider change needs a full rerender (see
        // FontSizeSlider_Changed).
        double fs = FontSizeSlider.Value;

        // With no text, a greyed hint paragraph replaces the content, and there is nothing to
        // highlight.
        if (string.IsNullOrEmpty(_rawText))
        {
            doc.Blocks.Add(new Paragraph(new Run(LanguageService.CorpusChargerFichHint)
            {
                Foreground = new SolidColorBrush(Color.FromRgb(0x3A, 0x40, 0x60)),
                FontStyle  = FontStyles.Italic,
            }));
            TextViewer.Document = doc;
            return;
        }

        // Only '\n' splits lines. Each line's '\r' is trimmed for display, but offsets keep
        // counting raw lengths so they stay aligned with regex match indices.
        var lines = _rawText.Split('\n');
        int offsetGlobal = 0;
        // hitPtr only moves forward, which relies on hits being sorted by Start and not
        // overlapping, as Regex.Matches returns them.
        int hitPtr       = 0;

        Paragraph currentPara = new Paragraph { FontSize = fs, LineHeight = fs * 1.65, Margin = new Thickness(0,0,0,4) };
        for (int li = 0; li < lines.Length; li++)
        {
            string line   = lines[li].TrimEnd('\r'); // gérer \r\n
            int    lineStart = offsetGlobal;
            // lineEnd excludes the trimmed '\r', so a hit is considered only if it starts on
            // visible characters.
            int    lineEnd   = lineStart + line.Length; // longueur sans \r\n

            if (hits.Count == 0)
            {
                // Pas de surlignage — texte simple
                currentPara.Inlines.Add(new Run(line + LanguageService.CorpusNewline) { Foreground = NormalFgBrush });
            }
            else
            {
                // Skip hits before this line
                while (hitPtr < hits.Count && hits[hitPtr].Start + hits[hitPtr].Length <= lineStart)
                    hitPtr++;

                var tmpHits = new List<(int localStart, int localLen, bool isCurrent)>();
                // Hit positions are made local to the line and cut at its visible end. Example: a
                // line "abc foo" starting at 100 with hit (104, 3) gives localS 4 and localL
                // min(3, 7 - 4) = 3.
                for (int k = hitPtr; k < hits.Count && hits[k].Start < lineEnd; k++)
                {
                    int hs = hits[k].Start;
                    int hl = hits[k].Length;
                    int localS = hs - lineStart;
                    int localL = Math.Min(hl, line.Length - localS);
                    // The current-hit test compares the global hit index k, not a per-line index.
                    // A hit lying only on a trimmed '\r' gets localL 0 and is dropped.
                    if (localL > 0) tmpHits.Add((localS, localL, k == currentIdx));
                }

                // cursor is the end of the last emitted segment; text between hits is emitted in
                // the normal colour before each highlighted Run.
                int cursor = 0;
                foreach (var (ls, ll, isCurrent) in tmpHits)
                {
                    if (ls > cursor)
                        currentPara.Inlines.Add(new Run(line[cursor..ls]) { Foreground = NormalFgBrush });
                    currentPara.Inlines.Add(new Run(line.Substring(ls, ll))
                    {
                        Background = isCurrent ? CurrentHitBrush : HitBrush,
                        Foreground = HitFgBrush,
                        FontWeight = FontWeights.Bold,
                    });
                    cursor = ls + ll;
                }
                if (cursor < line.Length)
                    currentPara.Inlines.Add(new Run(line[cursor..]) { Foreground = NormalFgBrush });

                // Each line ends with the CorpusNewline run, matching the no-hit branch so the
                // rendered text is the same with or without highlighting.
                currentPara.Inlines.Add(new Run(LanguageService.CorpusNewline) { Foreground = NormalFgBrush });
            }

            // Uses the untrimmed line length, so offsetGlobal equals the raw index of the next
            // line's first character.
            offsetGlobal += lines[li].Length + 1; // longueur brute (avec \r) + 1 pour \n

            // Un paragraphe par ligne pour les textes courts ; au-delà de 500 lignes, découpage périodique
            if (lines.Length <= 500 || offsetGlobal % 3200 < 80)
            {
                // For texts over 500 lines, a paragraph closes only when offsetGlobal mod 3200 is
                // below 80. An offset of 6430 gives 30 and closes it, while 6500 gives 100 and
                // keeps adding lines, giving fewer, larger paragraphs.
                doc.Blocks.Add(currentPara);
                currentPara = new Paragraph { FontSize = fs, LineHeight = fs * 1.65, Margin = new Thickness(0,0,0,4) };
            }
        }
        // N'ajouter le dernier paragraphe que s'il contient quelque chose :
        // le découpage précédent peut déjà l'avoir ajouté.
        if (currentPara.Inlines.Count > 0)
            doc.Blocks.Add(currentPara);

        TextViewer.Document = doc; // setter unique : un seul layout pass
    }

    // ---------------------------------------------------------------
    // RECHERCHE
    // ---------------------------------------------------------------
    private void Search_Click(object sender, RoutedEventArgs e) => RunSearch();

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return) RunSearch();
    }

    private void RunSearch()
    {
        // Cleared first so that every early return below leaves no stale hits.
        _hits.Clear();
        _currentHit = -1;

        string pattern = SearchBox.Text;
        if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(_rawText))
        {
            RenderDocument([], -1);
            HitCountLabel.Text = LanguageService.Tab0DefaultZero;
            return;
        }

        bool caseSensitive = CaseSensitiveCheck.IsChecked == true;
        bool wholeWord     = WholeWordCheck.IsChecked     == true;
        var options        = caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;

        // The typed text is escaped, so it is matched literally and regex metacharacters need no
        // quoting. Whole-word mode wraps it in CorpusBoundaryWordBreak on both sides.
        string regexPattern = wholeWord
            ? LanguageService.CorpusBoundaryWordBreak + Regex.Escape(pattern) + LanguageService.CorpusBoundaryWordBreak
            : Regex.Escape(pattern);

        try
        {
            // On a parse error the method returns before rendering, so the document is not
            // redrawn.
            foreach (Match m in Regex.Matches(_rawText, regexPattern, options))
                _hits.Add((m.Index, m.Length));
        }
        catch (RegexParseException) { FooterLabel.Text = LanguageService.CorpusPatternIncorrect; return; }

        if (_hits.Count == 0)
        {
            bool fr = MainWindow.IsFrenchUiStatic();
            HitCountLabel.Text = fr ? LanguageService.Tab0DefaultZero : LanguageService.Tab0DefaultZero;
            FooterLabel.Text = fr ? $"{LanguageService.CorpusAucunLumiereTrouvee}{pattern}{LanguageService.CorpusAucunAucun}" : $"{LanguageService.CorpusAucunLumiereTrouvee}{pattern}{LanguageService.CorpusAucunAucunEn}";
            RenderDocument([], -1);
            return;
        }

        // The first match becomes current, and it is highlighted and scrolled to immediately.
        _currentHit = 0;
        UpdateHitLabel();
        RenderDocument(_hits, _currentHit);
        ScrollToCurrentHit();
    }

    private void NextHit_Click(object sender, RoutedEventArgs e)
    {
        // With no hits (no search yet, or none found), F3 and the buttons do nothing.
        if (_hits.Count == 0) return;
        // Wraps forward: with 5 hits, moving from index 4 goes back to 0.
        _currentHit = (_currentHit + 1) % _hits.Count;
        UpdateHitLabel();
        RenderDocument(_hits, _currentHit);
        ScrollToCurrentHit();
    }

    private void PrevHit_Click(object sender, RoutedEventArgs e)
    {
        if (_hits.Count == 0) return;
        // Adding Count before the modulo keeps the index non-negative: with 5 hits, going back
        // from 0 gives (0 - 1 + 5) % 5 = 4.
        _currentHit = (_currentHit - 1 + _hits.Count) % _hits.Count;
        UpdateHitLabel();
        RenderDocument(_hits, _currentHit);
        ScrollToCurrentHit();
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Text = string.Empty;
        _hits.Clear();
        _currentHit = -1;
        HitCountLabel.Text = LanguageService.Tab0DefaultZero;
        FooterLabel.Text   = MainWindow.IsFrenchUiStatic() ? LanguageService.MwAideStatus : LanguageService.MwAideKbd;
        RenderDocument([], -1);
    }

    private void UpdateHitLabel()
    {
        bool fr = MainWindow.IsFrenchUiStatic();
        // Shows a one-based position, such as "3 / 7" followed by CorpusAlerte and "s" when there
        // is more than one hit. The footer then mirrors the label.
        HitCountLabel.Text = _hits.Count > 0
            ? $"{_currentHit + 1} / {_hits.Count} {LanguageService.CorpusAlerte}{(_hits.Count > 1 ? "s" : "")}"
            : (fr ? LanguageService.Tab0DefaultZero : LanguageService.Tab0DefaultZero);
        FooterLabel.Text   = HitCountLabel.Text;
    }

    private void ScrollToCurrentHit()
    {
        // Guards against an index left at -1 or out of range after _hits changes.
        if (_currentHit < 0 || _currentHit >= _hits.Count) return;
        var (start, _) = _hits[_currentHit];

        // Trouver le TextPointer + faire défiler
        var ptr = GetTextPointerAtOffset(TextViewer.Document.ContentStart, RenderedOffset(start));
        // A null pointer means the offset lies at or past the end of the document's text, and then
        // nothing scrolls.
        if (ptr is null) return;

        // The hit's paragraph is brought into view, and then the caret is placed on the hit
        // itself.
        ptr.Paragraph?.BringIntoView();
        TextViewer.CaretPosition = ptr;
        TextViewer.ScrollToVerticalOffset(TextViewer.VerticalOffset);
    }

    // Converts an offset in _rawText to an offset in the rendered text, where the trailing '\r'
    // characters of each line are not shown and each '\n' is rendered as CorpusNewline.
    private int RenderedOffset(int rawOffset)
    {
        // Each '\n' adds 1 - CorpusNewline.Length, and each '\r' followed only by more '\r' up to
        // a '\n' or the end of the text adds 1, which matches TrimEnd('\r'). Example: in
        // "ab\r\ncd", raw offset 4 ('c') gives 4 - (1 + 1 - N) = 2 + N, where N is
        // CorpusNewline.Length.
        int skipped = 0;
        for (int i = 0; i < rawOffset && i < _rawText.Length; i++)
        {
            if (_rawText[i] == '\n') skipped += 1 - LanguageService.CorpusNewline.Length;
            if (_rawText[i] != '\r') continue;
            int j = i;
            while (j < _rawText.Length && _rawText[j] == '\r') j++;
            if (j == _rawText.Length || _rawText[j] == '\n') skipped++;
        }
        return rawOffset - skipped;
    }

    private static TextPointer? GetTextPointerAtOffset(TextPointer start, int offset)
    {
        // Walks symbol by symbol, counting only text characters. Element starts and ends
        // (Paragraph, Run) add nothing, so the offset indexes the concatenated text of all Runs.
        var ptr = start;
        int remaining = offset;
        while (ptr.CompareTo(ptr.DocumentEnd) < 0)
        {
            if (ptr.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                string run = ptr.GetTextInRun(LogicalDirection.Forward);
                // The target lies inside this text run, so the pointer is placed that many
                // characters into it.
                if (remaining < run.Length) return ptr.GetPositionAtOffset(remaining);
                remaining -= run.Length;
            }
            var next = ptr.GetNextContextPosition(LogicalDirection.Forward);
            if (next is null) break;
            ptr = next;
        }
        return null;
    }

    // ---------------------------------------------------------------
    // TAILLE DE POLICE + RERENDU
    // ---------------------------------------------------------------
    private void FontSizeSlider_Changed(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (FontSizeLabel is null) return; // called before InitializeComponent completes
        int sz = (int)Math.Round(e.NewValue);
        FontSizeLabel.Text = LanguageService.CorpusHintPx(sz);
        // Rerenders with the current hits so highlighting survives a size change. The view is not
        // scrolled back to the current hit.
        if (!string.IsNullOrEmpty(_rawText)) RenderDocument(_hits, _currentHit);
    }

    // ---------------------------------------------------------------
    // RACCOURCIS CLAVIER SUR LA FENÊTRE ENTIÈRE
    // ---------------------------------------------------------------
    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // F3 = hit suivant, Shift+F3 = précédent
        if (e.Key == Key.F3 && Keyboard.Modifiers == ModifierKeys.Shift) { PrevHit_Click(sender, e); e.Handled = true; return; }
        // Plain F3 is checked after Shift+F3, because this test ignores modifiers and would
        // otherwise catch both. Handled stops the key from reaching other handlers.
        if (e.Key == Key.F3) { NextHit_Click(sender, e); e.Handled = true; return; }
        // Ctrl+F = focus barre de recherche
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { SearchBox.Focus(); SearchBox.SelectAll(); e.Handled = true; }
    }
}
