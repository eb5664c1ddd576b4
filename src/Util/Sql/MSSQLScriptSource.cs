/*
 * Splits readable T-SQL text into batches, one per call to GetNextScriptLine. Trimmed lines are
 * buffered until a GO line ends a batch. A USE line comes back alone as a directive, waiting one
 * call in cachedUseLine if a batch was pending. Null marks the end of input.
 */
namespace Util.Sql
{
    using System;
    using System.IO;
    using System.Text;

    public class MSSQLScriptSource : ISqlScriptSource
    {
        private const string goString = "GO";
        private const string useString = "USE";
        private Stream stream;
        private StreamReader reader;
        /// <summary>
        /// Set only when a USE line ended a pending batch; cleared on the next call.
        /// </summary>
        private string cachedUseLine;

        public MSSQLScriptSource(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream", "stream must not be null");
            }
            if (!stream.CanRead)
            {
                throw new Exception("stream must be readable");
            }
            this.stream = stream;
            this.reader = new StreamReader(stream);
        }

        public SqlScriptLine GetNextScriptLine()
        {
            if (this.cachedUseLine != null)
            {
                SqlScriptLine useLine = new SqlScriptLine(true, this.cachedUseLine);
                this.cachedUseLine = null;
                return useLine;
            }
            StringBuilder sb = new StringBuilder(0x400);
            string line = this.reader.ReadLine();
            while (line != null)
            {
                line = line.Trim();
                string upperLine = line.ToUpper();
                // Case is ignored, so "go" matches; an empty batch, as from two GO lines in a row,
                // is dropped.
                if (upperLine == goString)
                {
                    string script = sb.ToString().Trim();
                    if (script != string.Empty)
                    {
                        return new SqlScriptLine(false, script);
                    }
                    sb.Length = 0;
                }
                else if (upperLine.StartsWith(useString) && upperLine.Length > useString.Length && char.IsWhiteSpace(upperLine, useString.Length))
                {
                    // Requiring whitespace after USE keeps lines like "USER..." from matching.
                    string script = sb.ToString().Trim();
                    if (script != string.Empty)
                    {
                        this.cachedUseLine = line;
                        return new SqlScriptLine(false, script);
                    }
                    return new SqlScriptLine(true, line);
                }
                else if ((line.StartsWith("/*") && line.IndexOf("*/", 2) == line.Length - 2) || line.StartsWith("--"))
                {
                    string script = sb.ToString().Trim();
                    if (script != string.Empty)
                    {
                        sb.Append(line);
                        sb.Append("\r\n");
                    }
                }
                else
                {
                    sb.Append(line);
                    sb.Append("\r\n");
                }
                line = this.reader.ReadLine();
            }
            // Text left without a closing GO is still returned.
            string s = sb.ToString().Trim();
            if (s != string.Empty)
            {
                return new SqlScriptLine(false, s);
            }
            return null;
        }
    }
}
