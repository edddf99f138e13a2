// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Wpf.Properties;

public static class Resources
{
    public static readonly string AnimPause = nameof(AnimPause);
    public static readonly string AnimPlay = nameof(AnimPlay);
    public static readonly string AxisTitle_Eigenvalue = nameof(AxisTitle_Eigenvalue);
    public static readonly string AxisTitle_VariancePercentage = nameof(AxisTitle_VariancePercentage);
    public static readonly string BtnAfc = nameof(BtnAfc);
    public static readonly string BtnCols = nameof(BtnCols);
    public static readonly string BtnRows = nameof(BtnRows);
    public static readonly string Char_PercentSign = nameof(Char_PercentSign);
    public static readonly string ExtPng = nameof(ExtPng);
    public static readonly string FilterPngImagesAllFiles = nameof(FilterPngImagesAllFiles);
    public static readonly string Format2 = nameof(Format2);
    public static readonly string Format4 = nameof(Format4);
    public static readonly string Label_Dim_Format = nameof(Label_Dim_Format);
    public static readonly string Label_PieSeparator = nameof(Label_PieSeparator);
    public static readonly string MSG_Title_Error = nameof(MSG_Title_Error);
    public static readonly string PlotTitle_EigenvalueHistogram = nameof(PlotTitle_EigenvalueHistogram);
    public static readonly string PlotTitle_VariancePieChart = nameof(PlotTitle_VariancePieChart);
    public static readonly string TB_Row = nameof(TB_Row);
    public static readonly string UIVis_Chart_FileName = nameof(UIVis_Chart_FileName);
    public static readonly string UIVis_PointScale = nameof(UIVis_PointScale);
    public static readonly string UIVis_PointScaleUkr = nameof(UIVis_PointScaleUkr);
    public static readonly string UIVis_ResetView = nameof(UIVis_ResetView);
    public static readonly string UIVis_ShowLabels = nameof(UIVis_ShowLabels);
    public static readonly string UIVis_ShowRows = nameof(UIVis_ShowRows);
    public static readonly string UIVis_XDim = nameof(UIVis_XDim);
    public static readonly string UIVis_XDimUkr = nameof(UIVis_XDimUkr);
    public static readonly string UIVis_YDim = nameof(UIVis_YDim);
    public static readonly string UIVis_YDimUkr = nameof(UIVis_YDimUkr);
    public static readonly string UIVis_ZDim = nameof(UIVis_ZDim);
    public static readonly string UIVis_ZDimUkr = nameof(UIVis_ZDimUkr);
    public static readonly string VisWindow_Col = nameof(VisWindow_Col);
    public static readonly string VisWindow_ColXX = nameof(VisWindow_ColXX);
    public static readonly string VisWindow_Column = nameof(VisWindow_Column);
    public static readonly string VisWindow_DatasetCounter = nameof(VisWindow_DatasetCounter);
    public static readonly string VisWindow_InitRenderError = nameof(VisWindow_InitRenderError);
    public static readonly string VisWindow_Mass = nameof(VisWindow_Mass);
    public static readonly string VisWindow_NoDatasets = nameof(VisWindow_NoDatasets);
    public static readonly string VisWindow_ResetView = nameof(VisWindow_ResetView);
    public static readonly string VisWindow_Row = nameof(VisWindow_Row);
    public static readonly string VisWindow_SegmentIndex = nameof(VisWindow_SegmentIndex);
    public static readonly string VisWindow_ShowColumns = nameof(VisWindow_ShowColumns);
    public static readonly string VisWindow_ShowLabels = nameof(VisWindow_ShowLabels);
    public static readonly string VisWindow_Times = nameof(VisWindow_Times);
    public static readonly string VisWindow_Title = nameof(VisWindow_Title);
    public static readonly string VisWindow_TotalAllText = nameof(VisWindow_TotalAllText);
    public static readonly string VisWindow_TotalOccurrences = nameof(VisWindow_TotalOccurrences);
    public static readonly string VisWindow_TotalOccurrencesValue = nameof(VisWindow_TotalOccurrencesValue);
    public static readonly string VisWindow_UpdateError = nameof(VisWindow_UpdateError);
    public static readonly string VisWindow_Word = nameof(VisWindow_Word);
}
