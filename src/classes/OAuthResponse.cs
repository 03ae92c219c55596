/*
 * Parses a form-encoded answer such as a=1&b=2 into a name lookup, decoding percent escapes in
 * names and values; a + stays a +.
 */
using System;
using System.Collections.Generic;

namespace quadeZa.classes
{
    class OAuthResponse
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public OAuthResponse(string text)
        {
            // Empty segments are dropped. Each segment splits at its first = only, so a=b=c gives
            // a the value b=c, a bare x gives x an empty value, and a repeated name keeps its last
            // value.
            foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                _values[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            }
        }

        /// <summary>
        /// A name that is absent gives null.
        /// </summary>
        public string this[string name]
        {
            get
            {
                string value;
                return _values.TryGetValue(name, out value) ? value : null;
            }
        }
    }
}
