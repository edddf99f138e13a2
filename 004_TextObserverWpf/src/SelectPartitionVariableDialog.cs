/*
 * Builds a small modal picker in code: a prompt, a combo box filled with the given variable names,
 * and OK and Cancel buttons. The caller opens it with ShowDialog, checks the result, then reads
 * SelectedVariable, which is null when nothing is selected.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TextObserver.Wpf;

internal sealed class SelectPartitionVariableDialog : Window
{
    private readonly ComboBox _combo;

    public string? SelectedVariable => _combo.SelectedItem as string;

    public SelectPartitionVariableDialog(IReadOnlyList<string> variables, bool fr)
    {
        Title              = fr ? ala.axg.XH() : ala.axg.Xg();
        Width              = 380;
        // Width stays fixed while the height follows the stacked content, so a wrapped prompt
        // makes the window taller.
        SizeToContent      = SizeToContent.Height;
        ResizeMode         = ResizeMode.NoResize;
        // Centering on the owner works only when the caller sets Owner.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background         = new SolidColorBrush(Color.FromRgb(26, 28, 46));

        var label = new TextBlock
        {
            Text       = fr ? ala.axg.XI() : ala.axg.Xh(),
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Margin     = new Thickness(14, 14, 14, 8),
            FontSize   = 12
        };

        _combo = new ComboBox
        {
            Margin = new Thickness(14, 0, 14, 10),
            Padding = new Thickness(6, 4, 6, 4),
            FontSize = 13
        };
        foreach (var v in variables)
            _combo.Items.Add(v);
        // Preselects the first name, so OK returns a value without the user touching the list.
        _combo.SelectedIndex = 0;

        var okBtn = new Button
        {
            Content = fr ? ala.axg.GX() : ala.axg.GX(),
            Width   = 84, Height = 28,
            Margin  = new Thickness(0, 0, 8, 0),
            Background  = new SolidColorBrush(Color.FromRgb(29, 78, 216)),
            Foreground  = Brushes.White,
            BorderThickness = new Thickness(0),
            IsDefault   = true
        };
        // IsDefault and IsCancel map Enter and Esc to these buttons. The DialogResult set here
        // becomes the caller's ShowDialog return value, and it can only be set on a window opened
        // with ShowDialog.
        okBtn.Click += (_, _) => { DialogResult = true; Close(); };

        var cancelBtn = new Button
        {
            Content = fr ? ala.axg.db() : ala.axg.dB(),
            Width   = 84, Height = 28,
            Background  = new SolidColorBrush(Color.FromRgb(37, 40, 64)),
            Foreground  = Brushes.White,
            BorderThickness = new Thickness(0),
            IsCancel    = true
        };
        cancelBtn.Click += (_, _) => { DialogResult = false; Close(); };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin  = new Thickness(14, 0, 14, 12)
        };
        buttons.Children.Add(okBtn);
        buttons.Children.Add(cancelBtn);

        var content = new StackPanel();
        content.Children.Add(label);
        content.Children.Add(_combo);
        content.Children.Add(buttons);
        Content = content;
    }
}
