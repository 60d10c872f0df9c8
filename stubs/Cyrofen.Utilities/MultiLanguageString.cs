// Stand-in for the maker's Cyrofen.Utilities library: only the members this project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyrofen.Utilities
{
    // One text in several languages, keyed by language code ("EN", "DE", ...; case-insensitive),
    // kept in the order the languages were first set.
    public class MultiLanguageString
    {
        private readonly List<KeyValuePair<string, string>> m_Strings = new List<KeyValuePair<string, string>>();

        // The languages that have a text, in the order they were first set.
        public IEnumerable<string> Languages
        {
            get { return m_Strings.Select(s => s.Key).ToList(); }
        }

        // The text in lang. A missing language falls back to English ("EN"), then to the first
        // language set; null when there is no text at all.
        public string GetLangString(string lang)
        {
            int i = IndexOf(lang);
            if (i < 0)
                i = IndexOf("EN");
            if (i < 0 && m_Strings.Count > 0)
                i = 0;
            return i < 0 ? null : m_Strings[i].Value;
        }

        // Sets (adds or replaces) the text in lang.
        public void SetLangString(string lang, string value)
        {
            if (lang == null)
                throw new ArgumentNullException("lang");
            int i = IndexOf(lang);
            if (i < 0)
                m_Strings.Add(new KeyValuePair<string, string>(lang, value));
            else
                m_Strings[i] = new KeyValuePair<string, string>(m_Strings[i].Key, value);
        }

        private int IndexOf(string lang)
        {
            return m_Strings.FindIndex(s => string.Equals(s.Key, lang, StringComparison.OrdinalIgnoreCase));
        }
    }
}
