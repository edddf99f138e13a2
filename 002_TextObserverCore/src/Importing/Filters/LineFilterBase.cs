/*
 * Holds the writer and encoding shared by line filters; subclasses supply ProcessLine, while the
 * default Before returns true and After does nothing.
 */
using System;
using System.IO;
using System.Text;

namespace TextObserver.Core.Importing.Filters
{
    public abstract class LineFilterBase : ILineFilter
    {
        private readonly TextWriter output;
        private readonly Encoding outputEncoding;

        protected LineFilterBase(TextWriter output, Encoding outputEncoding)
        {
            this.output = output;
            this.outputEncoding = outputEncoding;
        }

        protected TextWriter Output => output;

        protected Encoding OutputEncoding => outputEncoding;

        /// <summary>
        /// Uses the running platform's newline, so filter output line endings differ between
        /// operating systems.
        /// </summary>
        protected string LineSeparator => Environment.NewLine;

        public virtual bool Before()
        {
            return true;
        }

        public abstract void ProcessLine(string line);

        public virtual void After()
        {
        }
    }
}
