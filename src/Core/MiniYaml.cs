/*
 * Reads a small, indentation-based subset of YAML into nested dictionaries. Parse normalises line
 * endings, strips comments and blank lines, and records each remaining line's indent, trimmed text
 * and 1-based source number. ParseMap then walks that list with a cursor passed by ref, calling
 * itself for deeper blocks and calling ParseList or ParseFlowList for lists. Values come out as
 * strings, List<string>, nested Dictionary<string, object> or null. Errors throw YamlException
 * with the source line.
 */
using System;
using System.Collections.Generic;

namespace IxraRio.Core
{
    public static class MiniYaml
    {
        public sealed class YamlException : Exception {
            public YamlException(int line, string msg) : base($"line {line}: {msg}") {}
        }

        readonly struct Line {
            public readonly int Indent;
            public readonly string Text;
            public readonly int Number;
            public Line(int indent, string text, int number) { Indent = indent; Text = text; Number = number; }
            /// <summary>
            /// A bare "-" also counts as a list item, so an empty item is still seen as part of its
            /// list.
            /// </summary>
            public bool IsListItem => Text == "-" || Text.StartsWith("- ");
        }

        public static Dictionary<string, object> Parse(string text)
        {
            var raw = new List<Line>();
            string[] src = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < src.Length; i++) {
                string l = src[i];
                if (i == 0 && l.Length > 0 && l[0] == '\uFEFF') l = l.Substring(1);
                l = StripComment(l);
                if (l.Trim().Length == 0) continue;
                int indent = 0;
                while (indent < l.Length && (l[indent] == ' ' || l[indent] == '\t')) {
                    // Only the leading whitespace is checked, so a tab after the text begins is
                    // allowed.
                    if (l[indent] == '\t') throw new YamlException(i + 1, "tabs are not allowed for indentation");
                    indent++;
                }
                raw.Add(new Line(indent, l.Trim(), i + 1));
            }

            int pos = 0;
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            if (raw.Count == 0) return result;
            // The first content line's indent becomes the root level, so a file indented by 2
            // spaces throughout still parses.
            result = ParseMap(raw, ref pos, raw[0].Indent);
            // A later line to the left of that root makes ParseMap stop early, and the leftover
            // line is reported here.
            if (pos < raw.Count) throw new YamlException(raw[pos].Number, "unexpected indentation");
            return result;
        }

        static Dictionary<string, object> ParseMap(List<Line> lines, ref int i, int indent)
        {
            var map = new Dictionary<string, object>(StringComparer.Ordinal);
            while (i < lines.Count) {
                Line line = lines[i];
                // A shallower line ends this block and goes back to the caller through i.
                if (line.Indent < indent) break;
                if (line.Indent > indent) throw new YamlException(line.Number, "unexpected indentation");
                if (line.IsListItem) throw new YamlException(line.Number, "list item without a parent key");
                int colon = FindKeyColon(line.Text);
                if (colon < 0) throw new YamlException(line.Number, "expected 'key:' but got '" + line.Text + "'");
                // Quotes around the key are removed, and a repeated key overwrites the earlier
                // value.
                string key = Unquote(line.Text.Substring(0, colon).Trim());
                string rest = line.Text.Substring(colon + 1).Trim();
                // i moves past the key line before any child block is read, so the nested calls
                // start at the next line.
                i++;

                if (rest.Length > 0) {
                    map[key] = rest.StartsWith("[") ? (object)ParseFlowList(rest, line.Number) : Unquote(rest);
                } else if (i < lines.Count) {
                    Line next = lines[i];
                    // List items may sit at the key's own indent or deeper. A deeper plain line
                    // opens a nested map, and anything else leaves the key null.
                    if (next.IsListItem && next.Indent >= indent) map[key] = ParseList(lines, ref i, next.Indent);
                    else if (next.Indent > indent) map[key] = ParseMap(lines, ref i, next.Indent);
                    else map[key] = null;
                } else {
                    map[key] = null;
                    break;
                }
            }
            return map;
        }

        static List<string> ParseList(List<Line> lines, ref int i, int indent)
        {
            var list = new List<string>();
            while (i < lines.Count && lines[i].Indent == indent && lines[i].IsListItem) {
                // The text after the dash is unquoted, so "- 'x'" gives x. Items are plain
                // strings, and empty ones are dropped.
                string item = Unquote(lines[i].Text.Length > 1 ? lines[i].Text.Substring(1).Trim() : "");
                if (item.Length > 0) list.Add(item);
                i++;
            }
            return list;
        }

        static List<string> ParseFlowList(string s, int line)
        {
            // The last ']' closes the list and text after it is ignored, so "[a, b] x" gives a and
            // b. The inner text is split on every comma, inside quotes or not.
            int end = s.LastIndexOf(']');
            if (end < 0) throw new YamlException(line, "unterminated flow list");
            string inner = s.Substring(1, end - 1);
            var list = new List<string>();
            foreach (string part in inner.Split(',')) {
                string v = Unquote(part.Trim());
                if (v.Length > 0) list.Add(v);
            }
            return list;
        }

        /// <summary>
        /// A key colon must be followed by a space or end the text. "time: 12:30" splits at index 4
        /// and keeps "12:30" as the value, while "a:b" returns -1. Colons inside quotes are
        /// skipped.
        /// </summary>
        static int FindKeyColon(string s)
        {
            bool quoted = false;
            char q = '\0';
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (quoted) { if (c == q) quoted = false; continue; }
                if (c == '"' || c == '\'') { quoted = true; q = c; }
                else if (c == ':' && (i == s.Length - 1 || s[i + 1] == ' ')) return i;
            }
            return -1;
        }

        /// <summary>
        /// A '#' starts a comment only at the line start or after whitespace, and only outside
        /// quotes, so "&lt;color=#FFFFAAFF&gt;" is kept.
        /// </summary>
        static string StripComment(string line)
        {
            bool quoted = false;
            char q = '\0';
            for (int i = 0; i < line.Length; i++) {
                char c = line[i];
                if (quoted) { if (c == q) quoted = false; continue; }
                // A quote right after a letter or digit, as in "don't", opens no quoted text.
                if ((c == '"' || c == '\'') && (i == 0 || !char.IsLetterOrDigit(line[i - 1]))) { quoted = true; q = c; }
                else if (c == '#' && (i == 0 || line[i - 1] == ' ' || line[i - 1] == '\t')) {
                    return line.Substring(0, i).TrimEnd();
                }
            }
            return line.TrimEnd();
        }

        static string Unquote(string s)
        {
            // Removes one matching pair of outer quotes and does no escape handling. Mismatched
            // quotes such as "a' are left as they are.
            if (s.Length >= 2 && ((s[0] == '"' && s[s.Length - 1] == '"') || (s[0] == '\'' && s[s.Length - 1] == '\'')))
                return s.Substring(1, s.Length - 2);
            return s;
        }
    }
}
