// Stand-in for DevExpress RichEdit's document API (DevExpress.XtraRichEdit.API.Native), which no registry here serves.
// A document is the header of the first RTF appended (font and colour tables, stylesheet and the like)
// and the body's paragraphs, split at top-level \par; RtfText writes them back as one RTF document.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace DevExpress.XtraRichEdit.API.Native
{
    public enum ParagraphAlignment
    {
        /// <summary>
        /// Only Justify exists in this stub, whereas DevExpress's ParagraphAlignment also has Left,
        /// Right and Center.
        /// </summary>
        Justify
    }

    public class ParagraphProperties
    {
        public ParagraphAlignment? Alignment { get; set; }
    }

    public class Paragraph
    {
        internal string Rtf;

        public DocumentRange Range
        {
            get { return new DocumentRange { Paragraph = this }; }
        }
    }

    public class DocumentRange
    {
        internal Paragraph Paragraph;
    }

    public class Document
    {
        private static readonly string[] headerGroups = { "*", "fonttbl", "colortbl", "stylesheet", "info" };
        private string header;
        private readonly List<Paragraph> paragraphs = new List<Paragraph>();

        /// <summary>
        /// Setting this changes nothing in RtfText here, which writes the stored RTF back
        /// unchanged, unlike DevExpress, where the default paragraph properties format the
        /// document.
        /// </summary>
        public ParagraphProperties DefaultParagraphProperties { get; } = new ParagraphProperties();

        public ReadOnlyCollection<Paragraph> Paragraphs
        {
            get { return paragraphs.AsReadOnly(); }
        }

        public string RtfText
        {
            get
            {
                List<string> body = paragraphs.ConvertAll(p => p.Rtf);
                return "{" + header + string.Join("\\par ", body) + "}";
            }
        }

        /// <summary>
        /// Only the first call's header is kept and later headers are dropped, so the font and
        /// colour numbers of a later appended body refer to the first header's tables; DevExpress
        /// imports each RTF with its own formatting.
        /// </summary>
        public void AppendRtfText(string rtf)
        {
            int start = rtf.IndexOf('{') + 1;
            string body = rtf.Substring(start, rtf.LastIndexOf('}') - start);
            int depth = 0, paragraphStart = BodyStart(body);
            if (header == null)
            {
                header = body.Substring(0, paragraphStart);
            }
            for (int i = paragraphStart; i < body.Length;)
            {
                string word;
                int parameter, next = Next(body, i, ref depth, out word, out parameter);
                if (depth == 0 && word == "par")
                {
                    paragraphs.Add(new Paragraph { Rtf = body.Substring(paragraphStart, i - paragraphStart) });
                    paragraphStart = next;
                }
                i = next;
            }
            paragraphs.Add(new Paragraph { Rtf = body.Substring(paragraphStart) });
        }

        /// <summary>
        /// The visible text: control words and {\*...} destinations dropped, a field's result kept
        /// </summary>
        public string GetText(DocumentRange range)
        {
            string rtf = range.Paragraph.Rtf;
            StringBuilder text = new StringBuilder();
            bool skipFallback = false;
            int depth = 0;
            for (int i = 0; i < rtf.Length;)
            {
                string word;
                int parameter, next = Next(rtf, i, ref depth, out word, out parameter);
                char? c = null;
                if (word == null && rtf[i] == '{' && string.CompareOrdinal(rtf, next, "\\*", 0, 2) == 0)
                    next = GroupEnd(rtf, i);
                else if (word == null && "{}\r\n".IndexOf(rtf[i]) < 0)
                    c = rtf[i];
                else if (word == "\\" || word == "{" || word == "}")
                    c = word[0];
                else if (word == "'")
                    c = (char)parameter;
                if (word == "u")
                {
                    text.Append((char)parameter);
                    skipFallback = true;
                }
                else if (c != null && skipFallback)
                    skipFallback = false;
                else if (c != null)
                    text.Append(c.Value);
                i = next;
            }
            return text.ToString();
        }

        public void Delete(DocumentRange range)
        {
            paragraphs.Remove(range.Paragraph);
        }

        // Where the body starts: at the first top-level \pard, \sectd, \par, text, or group that is not a header table
        private static int BodyStart(string body)
        {
            int depth = 0;
            for (int i = 0; i < body.Length;)
            {
                string word, first;
                int parameter, top = depth, next = Next(body, i, ref depth, out word, out parameter);
                if (top == 0 && depth == 1)
                {
                    Next(body, next, ref top, out first, out parameter);
                    if (Array.IndexOf(headerGroups, first) < 0)
                        return i;
                }
                else if (top == 0 && (word == "pard" || word == "sectd" || word == "par" || (word == null && depth == 0 && !char.IsWhiteSpace(body[i]))))
                    return i;
                i = next;
            }
            return body.Length;
        }

        private static int GroupEnd(string rtf, int i)
        {
            int depth = 0;
            do
            {
                string word;
                int parameter;
                i = Next(rtf, i, ref depth, out word, out parameter);
            }
            while (depth > 0 && i < rtf.Length);
            return i;
        }

        // Reads one token at i: a brace (counted in depth) or text character (word null), a control word with its
        // parameter and delimiting space, or a control symbol (\'hh with its hex value); returns where it ends.
        private static int Next(string rtf, int i, ref int depth, out string word, out int parameter)
        {
            word = null;
            parameter = 0;
            depth += rtf[i] == '{' ? 1 : rtf[i] == '}' ? -1 : 0;
            if (rtf[i] != '\\' || i + 1 == rtf.Length)
                return i + 1;
            int j = i + 1;
            while (j < rtf.Length && char.IsLetter(rtf[j]))
                j++;
            if (j == i + 1)
            {
                word = rtf.Substring(i + 1, 1);
                if (word != "'" || i + 4 > rtf.Length)
                    return i + 2;
                int.TryParse(rtf.Substring(i + 2, 2), System.Globalization.NumberStyles.HexNumber, null, out parameter);
                return i + 4;
            }
            word = rtf.Substring(i + 1, j - i - 1);
            int k = j < rtf.Length && rtf[j] == '-' ? j + 1 : j;
            while (k < rtf.Length && char.IsDigit(rtf[k]))
                k++;
            int.TryParse(rtf.Substring(j, k - j), out parameter);
            return k < rtf.Length && rtf[k] == ' ' ? k + 1 : k;
        }
    }
}
