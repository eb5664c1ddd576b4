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
                SqlScriptLine line = new SqlScriptLine(true, this.cachedUseLine);
                this.cachedUseLine = null;
                return line;
            }
            StringBuilder sb = new StringBuilder(0x400);
            string line2 = this.reader.ReadLine();
            while (line2 != null)
            {
                line2 = line2.Trim();
                string tmp = line2.ToUpper();
                if (tmp == goString)
                {
                    string script = sb.ToString().Trim();
                    if (script != string.Empty)
                    {
                        return new SqlScriptLine(false, script);
                    }
                    sb.Length = 0;
                }
                else if (tmp.StartsWith(useString) && tmp.Length > useString.Length && char.IsWhiteSpace(tmp, useString.Length))
                {
                    string script = sb.ToString().Trim();
                    if (script != string.Empty)
                    {
                        this.cachedUseLine = line2;
                        return new SqlScriptLine(false, script);
                    }
                    return new SqlScriptLine(true, line2);
                }
                else if ((line2.StartsWith("/*") && line2.IndexOf("*/", 2) == line2.Length - 2) || line2.StartsWith("--"))
                {
                    string script = sb.ToString().Trim();
                    if (script != string.Empty)
                    {
                        sb.Append(line2);
                        sb.Append("\r\n");
                    }
                }
                else
                {
                    sb.Append(line2);
                    sb.Append("\r\n");
                }
                line2 = this.reader.ReadLine();
            }
            string s = sb.ToString().Trim();
            if (s != string.Empty)
            {
                return new SqlScriptLine(false, s);
            }
            return null;
        }
    }
}
