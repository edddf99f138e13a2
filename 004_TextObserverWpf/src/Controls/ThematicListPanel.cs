using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TextObserver.Core;

namespace TextObserver.Wpf.Controls;

/// <summary>
/// A thematic word list beside a grid: filled from the grid's selected forms, opened from or saved to a .lis file,
/// edited by hand, and copied as an exact-forms regex to the marking filter (and, where given, the columns filter).
/// </summary>
public sealed class ThematicListPanel : UserControl
{
    private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
    private readonly TextBox _forms = new() { AcceptsReturn = true, Height = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly Button _toColumns;
    private string _baseTitle = "";
    private string? _fileName;
    private Action<string>? _copyToColumnsRegex;

    /// <summary>The list's name; the open file's name follows it.</summary>
    public string BaseTitle { get => _baseTitle; set { _baseTitle = value; UpdateTitle(); } }
    public Func<IEnumerable<string>>? SelectedForms { get; set; }
    public Action<string>? CopyToRegex { get; set; }
    public Action<string>? CopyToColumnsRegex
    {
        get => _copyToColumnsRegex;
        set { _copyToColumnsRegex = value; _toColumns.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible; }
    }

    public ThematicListPanel()
    {
        bool fr = MainWindow.IsFrenchUiStatic();
        var buttons = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        Button Add(string text, Action click)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(6, 2, 6, 2) };
            b.Click += (_, _) => click();
            buttons.Children.Add(b);
            return b;
        }
        Add(fr ? "Depuis la sélection" : "From selection", () => SetForms(SelectedForms?.Invoke() ?? []));
        Add(fr ? "Ouvrir…" : "Open…", Open);
        Add(fr ? "Enregistrer…" : "Save…", Save);
        Add(fr ? "→ Marquage" : "→ Marking", () => CopyToRegex?.Invoke(ThematicList.ToRegex(Forms)));
        _toColumns = Add(fr ? "→ Colonnes" : "→ Columns", () => CopyToColumnsRegex?.Invoke(ThematicList.ToRegex(Forms)));
        _toColumns.Visibility = Visibility.Collapsed;
        Add(fr ? "Vider" : "Clear", () => { _fileName = null; SetForms([]); });
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(_title);
        panel.Children.Add(_forms);
        panel.Children.Add(buttons);
        Content = panel;
    }

    private IReadOnlyList<string> Forms => ThematicList.Parse(_forms.Text);

    private void SetForms(IEnumerable<string> forms)
    {
        _forms.Text = ThematicList.ToText(forms);
        UpdateTitle();
    }

    private void UpdateTitle() => _title.Text = _fileName is null ? _baseTitle : _baseTitle + " — " + _fileName;

    private void Open()
    {
        var dlg = new OpenFileDialog { Filter = "*" + ThematicList.Extension + "|*" + ThematicList.Extension + "|*.*|*.*" };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        _fileName = Path.GetFileName(dlg.FileName);
        SetForms(ThematicList.Load(dlg.FileName));
    }

    private void Save()
    {
        var dlg = new SaveFileDialog { Filter = "*" + ThematicList.Extension + "|*" + ThematicList.Extension, DefaultExt = ThematicList.Extension };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        ThematicList.Save(dlg.FileName, Forms);
        _fileName = Path.GetFileName(ThematicList.EnsureExtension(dlg.FileName));
        UpdateTitle();
    }
}
