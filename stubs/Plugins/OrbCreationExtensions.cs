// Stand-in for the OrbCreationExtensions plug-in: Hashtable getters, XmlDecode and
// SimpleXmlImporter, a tolerant reader of the HTML fragment that Twine publishes. Each element is a
// Hashtable of its attributes, its children under their tag names (an ArrayList when a tag
// repeats) and its own text under its own tag name.
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Hashtable getters; the scripts call them with and without the namespace's using, so they
/// stand in the global namespace.</summary>
public static class HashtableExtensions
{
    public static object GetValue(this Hashtable table, object key) { return table.GetValue(key, null); }

    public static object GetValue(this Hashtable table, object key, object defaultValue)
    {
        return table != null && key != null && table.ContainsKey(key) && table[key] != null ? table[key] : defaultValue;
    }

    public static string GetString(this Hashtable table, object key) { return table.GetString(key, null); }

    public static string GetString(this Hashtable table, object key, string defaultValue)
    {
        object value = table.GetValue(key);
        return value == null ? defaultValue : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public static int GetInt(this Hashtable table, object key) { return table.GetInt(key, 0); }

    public static int GetInt(this Hashtable table, object key, int defaultValue)
    {
        object value = table.GetValue(key);
        if (value is string s)
        {
            if (int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i;
            return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? (int)d : defaultValue;
        }
        if (value is bool flag) return flag ? 1 : 0;
        return value is IConvertible number && !(value is char) ? (int)Convert.ToDouble(number, CultureInfo.InvariantCulture) : defaultValue;
    }

    public static bool GetBool(this Hashtable table, object key) { return table.GetBool(key, false); }

    public static bool GetBool(this Hashtable table, object key, bool defaultValue)
    {
        object value = table.GetValue(key);
        if (value is bool flag) return flag;
        if (value is string s) return bool.TryParse(s.Trim(), out bool parsed) ? parsed : defaultValue;
        return value is IConvertible number ? Convert.ToDouble(number, CultureInfo.InvariantCulture) != 0 : defaultValue;
    }

    public static Hashtable GetHashtable(this Hashtable table, object key) { return table.GetValue(key) as Hashtable; }

    public static ArrayList GetArrayList(this Hashtable table, object key)
    {
        object value = table.GetValue(key);
        if (value is ArrayList list) return list;
        return value is Hashtable single ? new ArrayList { single } : null;
    }
}

namespace OrbCreationExtensions
{
    public static class StringExtensions
    {
        /// <summary>Decodes the five XML entities and numeric character references.</summary>
        public static string XmlDecode(this string text)
        {
            if (text == null) return null;
            return Regex.Replace(text, @"&(lt|gt|quot|apos|amp|#[0-9]+|#x[0-9a-fA-F]+);", m =>
            {
                string e = m.Groups[1].Value;
                switch (e)
                {
                    case "lt": return "<";
                    case "gt": return ">";
                    case "quot": return "\"";
                    case "apos": return "'";
                    case "amp": return "&";
                }
                int code = e.StartsWith("#x") ? Convert.ToInt32(e.Substring(2), 16) : Convert.ToInt32(e.Substring(1));
                return char.ConvertFromUtf32(code);
            });
        }
    }

    public static class SimpleXmlImporter
    {
        /// <summary>A Hashtable holding the root element under its tag name.</summary>
        public static Hashtable Import(string xml)
        {
            int pos = 0;
            Hashtable result = new Hashtable();
            SkipToElement(xml, ref pos);
            if (pos < xml.Length)
            {
                string tag;
                Hashtable root = ReadElement(xml, ref pos, out tag);
                result[tag] = root;
            }
            return result;
        }

        private static void SkipToElement(string xml, ref int pos)
        {
            while (true)
            {
                pos = xml.IndexOf('<', pos);
                if (pos < 0) { pos = xml.Length; return; }
                if (xml.Length > pos + 1 && char.IsLetter(xml[pos + 1])) return;
                pos = xml.IndexOf('>', pos) + 1;
                if (pos <= 0) { pos = xml.Length; return; }
            }
        }

        private static readonly Regex Attribute = new Regex(@"\G\s*([^\s=/>]+)(?:\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+)))?");

        private static Hashtable ReadElement(string xml, ref int pos, out string tag)
        {
            Hashtable element = new Hashtable();
            int nameEnd = pos + 1;
            while (nameEnd < xml.Length && !char.IsWhiteSpace(xml[nameEnd]) && xml[nameEnd] != '>' && xml[nameEnd] != '/') nameEnd++;
            tag = xml.Substring(pos + 1, nameEnd - pos - 1);
            pos = nameEnd;
            while (true)
            {
                Match m = Attribute.Match(xml, pos);
                if (!m.Success || m.Length == 0) break;
                string value = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Success ? m.Groups[4].Value : string.Empty;
                element[m.Groups[1].Value] = value.XmlDecode();
                pos += m.Length;
            }
            int close = xml.IndexOf('>', pos);
            bool selfClosing = close > 0 && xml[close - 1] == '/';
            pos = close < 0 ? xml.Length : close + 1;
            StringBuilder text = new StringBuilder();
            if (!selfClosing)
            {
                while (pos < xml.Length)
                {
                    int next = xml.IndexOf('<', pos);
                    if (next < 0) { text.Append(xml, pos, xml.Length - pos); pos = xml.Length; break; }
                    text.Append(xml, pos, next - pos);
                    pos = next;
                    if (xml.Length > pos + 1 && xml[pos + 1] == '/')
                    {
                        pos = xml.IndexOf('>', pos) + 1;
                        if (pos <= 0) pos = xml.Length;
                        break;
                    }
                    if (xml.Length > pos + 1 && char.IsLetter(xml[pos + 1]))
                    {
                        string childTag;
                        Hashtable child = ReadElement(xml, ref pos, out childTag);
                        object existing = element[childTag];
                        if (existing is ArrayList list) list.Add(child);
                        else if (existing is Hashtable first) element[childTag] = new ArrayList { first, child };
                        else element[childTag] = child;
                        continue;
                    }
                    int skip = xml.IndexOf('>', pos);
                    pos = skip < 0 ? xml.Length : skip + 1;
                }
            }
            element[tag] = text.ToString().XmlDecode();
            return element;
        }
    }
}
