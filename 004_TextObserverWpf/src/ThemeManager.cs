/*
 * Switches the application between two theme resource dictionaries and exposes theme colors to
 * OxyPlot. Apply swaps out the merged dictionary whose source contains a marker string, then
 * raises ThemeChanged so listeners can redraw. The Oxy* helpers read Color resources from the
 * application by key.
 */
using System.Windows;
using System.Windows.Media;
using OxyPlot;

namespace TextObserver.Wpf;

public static class ThemeManager
{
    public static bool IsDark { get; private set; }
    public static event Action? ThemeChanged;

    public static void Apply(bool dark)
    {
        IsDark = dark;
        var uri = new Uri(dark ? ala.axg.xr() : ala.axg.xR(), UriKind.Relative);
        var newDict = new ResourceDictionary { Source = uri };

        var app = Application.Current;
        // retirer l'ancien dictionnaire de thème
        var old = app.Resources.MergedDictionaries
            .FirstOrDefault(d => d.Source?.OriginalString.Contains(ala.axg.aJg()) == true);
        if (old != null) app.Resources.MergedDictionaries.Remove(old);
        // WPF lets merged dictionaries added later win a key lookup, so putting the theme at index
        // 0 leaves later dictionaries able to override it.
        app.Resources.MergedDictionaries.Insert(0, newDict);

        ThemeChanged?.Invoke();
    }

    public static void Toggle() => Apply(!IsDark);

    // ── Couleurs pour OxyPlot (qui ne lit pas les DynamicResource XAML)
    public static OxyColor OxyBg()     => GetOxy(ala.axg.xS());
    public static OxyColor OxyText()   => GetOxy(ala.axg.xs());
    public static OxyColor OxyAxis()   => GetOxy(ala.axg.xT());
    public static OxyColor OxyGrid()   => GetOxy(ala.axg.xt());
    public static OxyColor OxyBorder() => GetOxy(ala.axg.xU());

    // ── Internes
    private static OxyColor GetOxy(string key)
    {
        var brush = Application.Current?.Resources[key];
        // Only a Color resource is converted; any other value, or a missing key, gives the
        // fallback below.
        if (brush is Color c) return OxyColor.FromArgb(c.A, c.R, c.G, c.B);
        // fallback selon thème
        return IsDark ? OxyColors.Black : OxyColors.White;
    }
}
