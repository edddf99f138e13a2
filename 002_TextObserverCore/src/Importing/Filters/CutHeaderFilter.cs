/*
 * Splits a line stream in two: lines ahead of the first one starting with the TXM schema doctype
 * tag or the XML tag go to a separate header file, and that line and all later ones pass to the
 * wrapped output. Before opens the header file, ProcessLine routes each line on a flag that flips
 * only once, and After closes the header writer.
 */
using System.Text;
using TextObserver.Langs;

namespace TextObserver.Core.Importing.Filters;

public sealed class CutHeaderFilter(
    TextWriter output,
    Encoding outputEncoding,
    string xmlHeaderFile
) : LineFilterBase(output, outputEncoding)
{
    private readonly string _xmlHeaderFile = xmlHeaderFile;

    private StreamWriter? _writer;
    /// <summary>
    /// If no line ever matches, every line goes to the header file and the output gets nothing.
    /// </summary>
    private bool _expectingDoctype = true;

    public override bool Before()
    {
        if (string.IsNullOrWhiteSpace(_xmlHeaderFile))
        {
            return false;
        }

        var dir = Path.GetDirectoryName(_xmlHeaderFile);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        _writer = new StreamWriter(_xmlHeaderFile, append: false, OutputEncoding);
        _expectingDoctype = true;
        return true;
    }

    public override void After()
    {
        _writer?.Dispose();
        _writer = null;
    }

    public override void ProcessLine(string line)
    {
        if (_expectingDoctype)
        {
            if (
                line.StartsWith(LanguageStd.TXM_SCHEMA_DOCTYPE_TAG, StringComparison.Ordinal) ||
                line.StartsWith(LanguageStd.XML_TAG, StringComparison.Ordinal)
            )
            {
                _expectingDoctype = false;
                _writer?.Dispose();
                _writer = null;

                Output.Write(line);
                Output.Write(LineSeparator);
            }
            else
            {
                _writer?.Write(line);
                _writer?.Write(LineSeparator);
            }
        }
        else
        {
            Output.Write(line);
            Output.Write(LineSeparator);
        }
    }
}
