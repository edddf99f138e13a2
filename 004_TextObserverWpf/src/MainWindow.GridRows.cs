/*
 * Declares private immutable records nested in MainWindow, each bundling a fixed set of named
 * values such as workspaces, partition values, concordance matches, specificity scores,
 * per-dimension variance and contributions; being records, two instances with equal fields compare
 * equal.
 */
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using TextObserver.Bridge;

namespace TextObserver.Wpf
{
    public partial class MainWindow : Window
    {
        private sealed record WorkspaceRow(string Name, string Corpus, string Opened, string Path);
        private sealed record CwbPartValueRow(string Value, int SegmentCount, int TokenCount);
        /// <summary>
        /// Besides the text columns, each match keeps its token span as StartTokenIndex and
        /// EndTokenIndex.
        /// </summary>
        private sealed record ConcordanceGridRow(
            int MatchIndex,
            string LeftContext,
            string Keyword,
            string Annotation,
            string RightContext,
            int StartTokenIndex,
            int EndTokenIndex,
            string Partition);
        /// <summary>
        /// AbsScore is stored as its own field beside Score rather than derived here.
        /// </summary>
        private sealed record SpecificitesGridRow(
            string Form,
            string Term,
            int Frequency,
            double Score,
            double AbsScore);
        private sealed record FormesSpecifRow(
            string Term,
            int Frequency,
            double Score,
            string Sign);
        /// <summary>
        /// AccumulatedVariancePercent is stored as given; nothing here computes it from
        /// VariancePercent.
        /// </summary>
        private sealed record VarianceGridRow(
            int Dimension,
            double EigenValue,
            double VariancePercent,
            double AccumulatedVariancePercent);
        private sealed record ContributionGridRow(
            string Name,
            double Mass,
            int Axis,
            double Contribution);
    }
}
