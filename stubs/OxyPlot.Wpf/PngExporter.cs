// Stand-in for OxyPlot.Wpf (no registry here serves it), written from its callers in 004_TextObserverWpf:
// the PNG exporter in the two forms the code calls, handing the work to the served OxyPlot.SkiaSharp exporter.
namespace OxyPlot.Wpf;

public class PngExporter
{
    public int Width { get; set; } = 600;
    public int Height { get; set; } = 400;

    public void Export(IPlotModel model, System.IO.Stream stream) =>
        new OxyPlot.SkiaSharp.PngExporter { Width = Width, Height = Height }.Export(model, stream);

    public static void Export(IPlotModel model, string fileName, int width, int height, double resolution) =>
        OxyPlot.SkiaSharp.PngExporter.Export(model, fileName, width, height, (float)resolution);
}
