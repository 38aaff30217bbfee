using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DiagnosticDamageProbe
{
    /// <summary>
    /// Ordered "Key=Value" fields of one probe line. Setting a key again replaces its value in place;
    /// a null text leaves the key out.
    /// </summary>
    internal sealed class LogFields
    {
        private readonly List<KeyValuePair<string, string>> _fields = new List<KeyValuePair<string, string>>();

        internal LogFields Text(string key, string value) { Set(key, value); return this; }
        internal LogFields Flag(string key, bool value) { Set(key, value ? "true" : "false"); return this; }
        internal LogFields Number(string key, long value) { Set(key, value.ToString(CultureInfo.InvariantCulture)); return this; }
        internal LogFields Number(string key, float value) { Set(key, value.ToString("R", CultureInfo.InvariantCulture)); return this; }

        private void Set(string key, string value)
        {
            int index = _fields.FindIndex(f => f.Key == key);
            if (value == null) { if (index >= 0) _fields.RemoveAt(index); return; }
            if (index >= 0) _fields[index] = new KeyValuePair<string, string>(key, value);
            else _fields.Add(new KeyValuePair<string, string>(key, value));
        }

        /// <summary>
        /// Space-separated; a value with a space, quote or '=' is quoted, so "a b" reads Semantics="a b".
        /// </summary>
        public override string ToString()
        {
            var text = new StringBuilder();
            foreach (var field in _fields)
            {
                if (text.Length > 0) text.Append(' ');
                text.Append(field.Key).Append('=');
                string value = field.Value;
                if (value.IndexOfAny(new[] { ' ', '"', '=', '\t', '\r', '\n' }) < 0) text.Append(value);
                else text.Append('"').Append(value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n")).Append('"');
            }
            return text.ToString();
        }
    }
}
