/*
 * Prepends the lines of a header file, such as the one CutHeaderFilter writes, to the stream: on
 * the first line only, the header file is copied to the output ahead of that line, and every line
 * then passes through unchanged. Before refuses a blank header path, a missing header file is
 * skipped silently, and empty input gets no header at all.
 */
using System.Text;

namespace TextObserver.Core.Importing.Filters;

public sealed class FusionHeaderFilter(
    TextWriter output,
    Encoding outputEncoding,
    string xmlHeaderFile
) : LineFilterBase(output, outputEncoding)
{
    private readonly string _xmlHeaderFile = xmlHeaderFile;

    private bool _headerPending = true;

    public override bool Before()
    {
        if (string.IsNullOrWhiteSpace(_xmlHeaderFile))
        {
            return false;
        }

        _headerPending = true;
        return true;
    }

    public override void ProcessLine(string line)
    {
        if (_headerPending)
        {
            _headerPending = false;

            if (File.Exists(_xmlHeaderFile))
            {
                foreach (var headerLine in File.ReadLines(
                    _xmlHeaderFile,
                    OutputEncoding
                ))
                {
                    Output.Write(headerLine);
                    Output.Write(LineSeparator);
                }
            }
        }

        Output.Write(line);
        Output.Write(LineSeparator);
    }
}
