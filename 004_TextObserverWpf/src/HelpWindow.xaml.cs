using System.Windows;
using System.Windows.Controls;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using TextObserver.Core;
using TextObserver.Core.Patterns;

namespace TextObserver.Wpf;

// Single "Help" window with one tab per statistics topic: co-occurrence,
// the Spécificités examples (rendered through the same GroupedBarChart
// primitive), the Patterns syntax and generalized co-occurrence.
public partial class HelpWindow : Window
{
    // Tab order of the help window.
    public enum HelpTopic { Cooccurrence, Specificites, Patterns, GeneralizedCooc }

    /// <summary>
    /// The topic's enum value is used directly as the tab index, so HelpTopic must stay in the same
    /// order as the tabs in the XAML.
    /// </summary>
    public HelpWindow(HelpTopic topic = HelpTopic.Cooccurrence) {
        InitializeComponent();
        ApplyLanguage(MainWindow.IsFrenchUiStatic());
        MainTabs.SelectedIndex = (int)topic;
        RenderExamples();
    }

    private void ApplyLanguage(bool fr) {
        Title = fr ? LocalizationManager.HelpWindowTitleFr : LocalizationManager.HelpWindowTitleEn;
        // The syntax column binds to the French or English text of each entry.
        SyntaxConstructColumn.Header = fr ? LocalizationManager.HelpWindowPatternSyntaxColumnHeaderFr : LocalizationManager.HelpWindowPatternSyntaxColumnHeaderEn;
        // The binding is replaced rather than set in XAML because the bound property depends on
        // the UI language.
        SyntaxConstructColumn.Binding = new System.Windows.Data.Binding(fr ? "SyntaxFr" : "SyntaxEn");
        SyntaxExampleColumn.Header = fr ? LocalizationManager.HelpWindowPatternExampleColumnHeaderFr : LocalizationManager.HelpWindowPatternExampleColumnHeaderEn;
        SyntaxGrid.ItemsSource = PatternSyntaxHelp.Entries;
    }

    private void RenderExamples() {
        bool fr = MainWindow.IsFrenchUiStatic();
        SimpleExamplePlot.Model = BuildExampleModel(SpecificitesHelpExample.Simple(), fr);
        MultipleExamplePlot.Model = BuildExampleModel(SpecificitesHelpExample.Multiple(), fr);
        MotifExamplePlot.Model = BuildExampleModel(SpecificitesHelpExample.Motif(), fr);
    }

    // Uses up to three arbitrary bar colors shared across series for
    // readability — the colors carry no meaning of their own.
    private static PlotModel BuildExampleModel(SpecificitesHelpExample.Example example, bool fr) {
        // The title names every series form, joined by the shared separator.
        var baseLabel = string.Join(LocalizationManager.HelpExampleBaseLabelSeparator, example.Series.Select(s => s.Form));
        var model = new PlotModel {
            Title = fr ? LocalizationManager.HelpExampleTitleFrPrefix + baseLabel : LocalizationManager.HelpExampleTitleEnPrefix + baseLabel,
            TitleFontSize = 11,
            PlotAreaBorderColor = ThemeManager.OxyBorder(),
            TextColor = ThemeManager.OxyText(),
            TitleColor = ThemeManager.OxyText(),
            Background = OxyColors.Transparent
        };
        // Category positions come from the partitions, and each series supplies one value per
        // partition by index; missing values draw no bar.
        var categoryAxis = GroupedBarChart.CategoryAxis(example.Partitions, rotateLabels: false);
        categoryAxis.FontSize = 10;
        categoryAxis.TextColor = ThemeManager.OxyText();
        categoryAxis.TicklineColor = ThemeManager.OxyAxis();
        model.Axes.Add(categoryAxis);
        // Value axis with a highlighted zero line.
        model.Axes.Add(new LinearAxis {
            Position = AxisPosition.Left,
            Title = fr ? LocalizationManager.HelpExampleYAxisTitleFr : LocalizationManager.HelpExampleYAxisTitleEn,
            FontSize = 10,
            ExtraGridlines = new[] { 0.0 },
            ExtraGridlineColor = ThemeManager.OxyAxis(),
            ExtraGridlineThickness = 1.2,
            MajorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = ThemeManager.OxyGrid(),
            TextColor = ThemeManager.OxyText(),
            TicklineColor = ThemeManager.OxyAxis(),
        });
        // Arbitrary shared palette, assigned per series by index (modulo its
        // length), so the bars of a partition differ and stay readable.
        OxyColor[] palette = [OxyColor.FromRgb(232, 74, 74), OxyColor.FromRgb(61, 90, 232), OxyColor.FromRgb(47, 184, 74)];
        var bars = new List<GroupedBarChart.Group>(example.Series.Count);
        for (int i = 0; i < example.Series.Count; i++)
            bars.Add(new GroupedBarChart.Group(example.Series[i].Form, example.Series[i].Values, palette[i % palette.Length]));
        // Passing outline: false draws the bars with no stroke, in fill colour only.
        GroupedBarChart.AddGroups(model, example.Partitions.Count, bars, outline: false);
        // A single series needs no legend, because the title already names its form.
        if (example.Series.Count > 1) {
            model.Legends.Add(new Legend {
                LegendPosition = LegendPosition.BottomCenter,
                LegendPlacement = LegendPlacement.Outside,
                LegendOrientation = LegendOrientation.Horizontal,
                LegendFontSize = 10,
                LegendTextColor = ThemeManager.OxyText()
            });
        }
        return model;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
