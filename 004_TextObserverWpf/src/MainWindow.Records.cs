/*
 * Declares small private data shapes nested in MainWindow for calibration grid rows, labelled 3D
 * points, recent corpus entries and frequency items. None carries behavior. The records get value
 * equality from the language, while FreqItem is a plain class whose values are fixed once set.
 */
using HelixToolkit.Wpf;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

using Serilog;
using Serilog.Extensions.Hosting;
using Serilog.Extensions.Logging;
using Serilog.Formatting.Display;

using System.Drawing;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

using TextObserver.Bridge;
using TextObserver.Core;
using TextObserver.Core.Cwb;
using TextObserver.Core.Export;
using TextObserver.Wpf;

using WinForms = System.Windows.Forms;
using WpfColor = System.Windows.Media.Color;
using WpfMatrix = System.Windows.Media.Matrix;

namespace TextObserver.Wpf
{
    public partial class MainWindow : Window
    {
        private sealed record CalibrationGridRow(string Check, string Status, long DurationMs, string Details);
        /// <summary>
        /// A readonly record struct, so instances are copied by value and compared field by field,
        /// Pos included.
        /// </summary>
        private readonly record struct RenderedPoint(string Label, bool IsRow, int Idx, Point3D Pos);
        /// <summary>
        /// Missing is only a stored flag; nothing here checks the file system.
        /// </summary>
        private sealed record RecentCorpusItem(string FullPath, string Display, string Tooltip, bool Missing);

        private sealed class FreqItem
        {
            /// <summary>
            /// Defaults to an empty string, so an item built without Part never holds null.
            /// </summary>
            public string Part { get; init; } = "";
            public int Count { get; init; }
            public double BarWidth { get; init; }
        }
    }
}
