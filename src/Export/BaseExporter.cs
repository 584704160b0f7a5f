/*
 * Turns text with simple <b>, <i> and <u> markup into a flat list of chunks, each holding plain
 * text and the combined style of all tags around it. GetFormatChunks splits off one nesting level
 * and keeps inner tags verbatim inside each outermost tag pair. GetStyledPhrase recurses into
 * those pairs, OR-ing each tag's style into the inherited one. Unbalanced or misnested tags make
 * both return null, so callers can fall back to the raw text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Export;
using QuaneVo.Api.Programmability;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Export
{
    //these are used to detect the string <b> or <u> or <i> and </B> </U> </I> for style sheet
    public class FormattingMatch
    {
        /// <summary>
        /// Null for text outside any tag; otherwise the lowercase letter b, i or u of the outermost
        /// tag, with Value still holding any nested tags.
        /// </summary>
        public string Type;
        public string Value;
        public FormattingMatch(string type, string value)
        {
            Type = type;
            Value = value;
        }
    }
    public class FormattingChunk
    {
        /// <summary>
        /// These are flags, so nested tags combine: text inside &lt;b&gt;&lt;u&gt; gets Bold |
        /// Underline, value 5.
        /// </summary>
        [Flags]
        public enum FormattingStyle
        {
            None = 0x0,
            Bold = 0x1,
            Italic = 0x02,
            Underline = 0x04,
        }

        public string Value;
        public FormattingStyle Style;
        public FormattingChunk(string value, FormattingStyle style)
        {
            Value = value;
            Style = style;
        }
    }

    public static class BaseExporter
    {
        /// <summary>
        /// Matches opening tags only and serves as a quick test; a string with no opening tag skips
        /// the scan entirely.
        /// </summary>
        private static Regex startTagRegex = new Regex("<[biuBIU]>", RegexOptions.Compiled);

        //this little bit of code scans the string for the text and let them know info about formatting on where to apply and where the </b> end tag is.
        private static List<FormattingMatch> GetFormatChunks(string s)
        {
            // Holds the currently open tags, innermost last; its depth decides whether a tag
            // splits the output or stays in the buffer.
            List<string> stack = new List<string>();
            List<FormattingMatch> results = new List<FormattingMatch>();
            string buffer = "";
            int count = 0;

            // With no opening tag the whole string is one plain piece, even with a stray closing
            // tag such as "a</b>"; an empty string yields one empty piece.
            if (!startTagRegex.IsMatch(s))
            {
                return new List<FormattingMatch> { new FormattingMatch(null, s) };
            }

            while (count < s.Length)
            {
                if (count + 3 <= s.Length)
                {
                    string pull = s.Substring(count, 3);
                    if (pull[0] == '<' && pull[2] == '>' && (pull[1] == 'b' || pull[1] == 'B' ||
                                                      pull[1] == 'i' || pull[1] == 'I' ||
                                                      pull[1] == 'u' || pull[1] == 'U'))
                    {
                        // At depth zero an opening tag starts a new styled piece, so pending plain
                        // text is flushed; deeper tags are kept literally for the recursive pass.
                        if (stack.Count == 0)
                        {
                            if (buffer != "")
                                results.Add(new FormattingMatch(null, buffer));
                            buffer = "";
                        }
                        else
                            buffer += pull;
                        stack.Add(pull);
                        count += 3;
                        continue;
                    }
                }
                if (count + 4 <= s.Length)
                {
                    string pull = s.Substring(count, 4);
                    if (pull[0] == '<' && pull[1] == '/' && pull[3] == '>' && (pull[2] == 'b' || pull[2] == 'B' ||
                                                        pull[2] == 'i' || pull[2] == 'I' ||
                                                        pull[2] == 'u' || pull[2] == 'U'))
                    {
                        // The closing tag must match the innermost open tag ignoring case, so
                        // "<B>x</b>" passes but "<b><i>x</b></i>" returns null.
                        if (stack.Count == 0 ||
                            stack[stack.Count - 1].ToLower() != pull.Replace("/", "").ToLower())
                            return null;
                        // Closing the outermost tag emits the buffer typed by the tag letter; an
                        // empty pair such as "<b></b>" emits nothing.
                        if (stack.Count == 1)
                        {
                            if (buffer != "")
                                results.Add(new FormattingMatch(pull.ToLower()[2].ToString(),
                                                                    buffer));
                            buffer = "";
                        }
                        else
                            buffer += pull;
                        stack.RemoveAt(stack.Count - 1);
                        count += 4;
                        continue;
                    }
                }
                buffer += s[count];
                count++;
            }
            // Any tag still open at the end makes the markup invalid.
            if (stack.Count != 0)
                return null;
            if (buffer != "")
                results.Add(new FormattingMatch(null, buffer));
            return results;
        }

        /// <summary>
        /// Example: "x&lt;b&gt;y&lt;i&gt;z&lt;/i&gt;&lt;/b&gt;" gives "x" with None, "y" with Bold
        /// and "z" with Bold | Italic; null means the markup is unbalanced.
        /// </summary>
        public static List<FormattingChunk> GetStyledPhrase(string s)
        {
            return GetStyledPhrase(s, FormattingChunk.FormattingStyle.None);
        }

        private static List<FormattingChunk> GetStyledPhrase(string s, FormattingChunk.FormattingStyle style)
        {

            List<FormattingMatch> pieces = GetFormatChunks(s);

            if (pieces == null)
                return null;

            List<FormattingChunk> results = new List<FormattingChunk>();
            foreach (FormattingMatch match in pieces)
            {

                FormattingChunk.FormattingStyle newStyle = style;
                if (match.Type == null)
                {
                    results.Add(new FormattingChunk(match.Value, newStyle));
                }
                else
                {
                    // Only b, i or u can reach here, so anything other than b or i is u.
                    newStyle |= match.Type == "b" ? FormattingChunk.FormattingStyle.Bold :
                                                    match.Type == "i" ? FormattingChunk.FormattingStyle.Italic :
                                                             FormattingChunk.FormattingStyle.Underline;


                    // A failure at any nested level fails the whole phrase rather than returning
                    // partial chunks.
                    List<FormattingChunk> thought = GetStyledPhrase(match.Value, newStyle);
                    if (thought == null)
                        return null;
                    results.AddRange(thought);
                }
            }
            return results;
        }
        public enum ExportType
        {
            Html,
            Excel,
            Pdf,
            Rtf,
            Csv,
            Empty
        }
    }
}
