/*
 * Shows a modal dialog with the release notes from WhatsNew.Sections, at most once per app version
 * and install folder. ShowOnceIfNeeded calls ShouldShow, which searches a per-user file under app
 * data for a marker built from the version and base directory. It then records that marker with
 * MarkShown before opening the dialog. The constructor builds a DockPanel: a header, a note and an
 * OK button are docked, and a FlowDocument viewer fills the rest. Colours are set with resource
 * references, so they follow changes to the named resources.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Shapes = System.Windows.Shapes;

namespace TextObserver.Wpf;

/// <summary>
/// "New in this version" panel. It is shown once after the app is updated. Every version whose
/// notes were already displayed is recorded together with its base directory, one line each, in
/// a file under app data. The panel opens for any version and location that is not recorded yet.
/// </summary>
internal sealed class WhatsNewWindow : Window
{
    static string CurrentVersion
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? InterfaceTexts.Zy() : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// Trailing slashes are trimmed, so "C:\App\" and "C:\App" give the same marker. A second copy
    /// in another folder gets its own marker.
    /// </summary>
    static string Marker => CurrentVersion + InterfaceTexts.IU() + System.AppContext.BaseDirectory.TrimEnd('\\', '/');

    /// <summary>
    /// Computed once, when the type is initialized. The folder is created only when a marker is
    /// first written.
    /// </summary>
    static readonly string SeenFile = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), InterfaceTexts.dd(), InterfaceTexts.zb());

    /// <summary>True when this version's notes haven't been displayed yet for this launch
    /// location. Entries are matched exactly, never by version alone.</summary>
    public static bool ShouldShow()
    {
        try
        {
            // No file means nothing has been recorded yet, so the panel is due.
            if (!File.Exists(SeenFile))
                return true;
            // Each line is trimmed and compared case-insensitively. Any single matching line
            // suppresses the panel.
            foreach (var line in File.ReadAllLines(SeenFile))
                if (string.Equals(line.Trim(), Marker, StringComparison.OrdinalIgnoreCase))
                    return false;
            return true;
        }
        catch
        {
            // Any read failure, such as a locked file or a denied permission, hides the panel.
            return false;
        }
    }

    /// <summary>Records this version's notes as displayed, so they are not offered again.</summary>
    public static void MarkShown()
    {
        // Errors are swallowed. If writing fails, ShouldShow keeps returning true and the panel
        // returns on the next launch.
        try
        {
            // AppendAllText creates a missing file but not a missing folder, so the folder is
            // created first.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SeenFile)!);
            // Appending keeps the markers of earlier versions and other folders. A duplicate line
            // does no harm.
            File.AppendAllText(SeenFile, Marker + Environment.NewLine);
        }
        catch
        {
        }
    }

    public WhatsNewWindow()
    {
        Title              = InterfaceTexts.ZZ() + CurrentVersion;
        Width              = 720;
        Height             = 620;
        MinWidth           = 520;
        MinHeight          = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar      = false;          // a transient modal — has no taskbar button
        SetResourceReference(BackgroundProperty, InterfaceTexts.Gy());
        SetResourceReference(ForegroundProperty, InterfaceTexts.GZ());

        var header = new TextBlock
        {
            Text       = InterfaceTexts.Zz() + WhatsNew.SinceVersion,
            FontSize   = 17,
            FontWeight = FontWeights.SemiBold,
            Margin     = new Thickness(18, 16, 18, 4)
        };

        var note = new TextBlock
        {
            Text         = InterfaceTexts.zA(),
            FontSize     = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(18, 0, 18, 10)
        };
        note.SetResourceReference(TextBlock.ForegroundProperty, InterfaceTexts.gr());

        var doc = new FlowDocument
        {
            FontSize    = 13,
            PagePadding = new Thickness(18, 4, 18, 12),
            FontFamily = new FontFamily(InterfaceTexts.bj())
        };

        // New sections are wrapped in a tinted Section with a 4-pixel left border. Other sections
        // are added directly.
        foreach (var section in WhatsNew.Sections)
        {
            var heading = new Paragraph
            {
                FontSize = section.IsNew ? 16 : 14.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 10, 0, 4)
            };

            // The badge goes in before the title run, so it appears to the left of the title.
            if (section.IsNew)
                heading.Inlines.Add(NewBadge());
            heading.Inlines.Add(new Run(section.Title));
            heading.SetResourceReference(TextElement.ForegroundProperty, InterfaceTexts.gM());

            var list   = new List { MarkerStyle = TextMarkerStyle.Disc, Margin = new Thickness(8, 0, 0, 0) };
            foreach (var item in section.Items)
                list.ListItems.Add(new ListItem(new Paragraph(new Run(item)) { Margin = new Thickness(0, 0, 0, 4) }));

            if (!section.IsNew)
            {
                doc.Blocks.Add(heading);
                doc.Blocks.Add(list);
            }
            else
            {
                var highlight = new Section();        // dim background = new! callout
                highlight.Blocks.Add(heading);
                highlight.Blocks.Add(list);
                highlight.Padding      = new Thickness(12, 2, 12, 8);
                highlight.Margin       = new Thickness(0, 0, 0, 10);
                highlight.BorderThickness = new Thickness(4, 0, 0, 0);
                highlight.SetResourceReference(TextElement.BackgroundProperty, InterfaceTexts.ho());
                highlight.SetResourceReference(Block.BorderBrushProperty, InterfaceTexts.gM());
                doc.Blocks.Add(highlight);
            }
        }

        var viewer = new FlowDocumentScrollViewer
        {
            Document                 = doc,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsToolBarVisible         = false
        };
        viewer.SetResourceReference(ForegroundProperty, InterfaceTexts.GZ());

        // IsDefault and IsCancel mean that both Enter and Escape trigger this button, which closes
        // the window.
        var ok = new Button { Content = InterfaceTexts.za(), Padding = new Thickness(18, 6, 18, 6),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(18, 8, 18, 14),
            IsDefault = true, IsCancel = true };
        ok.SetResourceReference(BackgroundProperty, InterfaceTexts.gM());
        ok.Foreground  = Brushes.White;
        ok.BorderThickness = new Thickness(0);
        ok.Click       += (_, _) => Close();

        var panel = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(note, Dock.Top);
        DockPanel.SetDock(ok, Dock.Bottom);
        panel.Children.Add(header);
        panel.Children.Add(note);
        panel.Children.Add(ok);
        // The viewer is added last. DockPanel's default LastChildFill then gives it all the space
        // left between the docked header, note and button.
        panel.Children.Add(viewer);
        Content = panel;
    }

    /// <summary>A glowing chip that marks sections that are new in this version.</summary>
    private static InlineUIContainer NewBadge()
    {
        // The glow colour is fixed, while the chip background follows the resource set below.
        var glow = Color.FromRgb(0xE8, 0x76, 0x1B);          // orange outer glow

        var label = new TextBlock
        {
            Text       = InterfaceTexts.zB(),
            FontSize   = 10.5,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            Margin     = new Thickness(7, 1, 7, 2)
        };
        var chip = new Border
        {
            Child              = label,
            CornerRadius       = new CornerRadius(3),
            Margin             = new Thickness(0, 0, 8, 0),   // keep the title clear of the glow
            Effect = new DropShadowEffect
            {
                Color = glow, ShadowDepth = 0, BlurRadius = 12, Opacity = 0.9
            }
        };
        chip.SetResourceReference(Border.BackgroundProperty, InterfaceTexts.gM());

        // Centre alignment keeps the chip vertically level with the heading text instead of
        // resting on its baseline.
        return new InlineUIContainer(chip) { BaselineAlignment = BaselineAlignment.Center };
    }

    /// <summary>Opens the panel when this version's notes haven't been displayed yet.</summary>
    public static void ShowOnceIfNeeded(Window owner)
    {
        if (!ShouldShow())
            return;
        // The marker is written before ShowDialog, which blocks until the window closes. So the
        // notes count as seen even if the app exits while they are open.
        MarkShown();
        new WhatsNewWindow { Owner = owner }.ShowDialog();
    }
}
