// Stand-in for the maker's Cyrofen.Utilities library: only the members this project calls.
// AppBoxInfo is a plain stand-in for the host application's install info: there is no
// installed host here, so it reports the current UI language, internet use allowed and no
// content discs.
using System.Collections.ObjectModel;
using System.Globalization;

namespace Cyrofen.Utilities
{
    public sealed class AppBoxInfo
    {
        private static readonly AppBoxInfo s_Instance = new AppBoxInfo();

        private AppBoxInfo()
        {
            // The host's language folders are named by the upper-case two-letter code; the
            // invariant culture ("iv") counts as English.
            string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToUpperInvariant();
            AppLangDir = (lang == "IV") ? "EN" : lang;
            CanUseInternet = true;
            Media = new MediaCollection();
        }

        public static AppBoxInfo GetInstance()
        {
            return s_Instance;
        }

        // Language directory code of the host, such as "EN".
        public string AppLangDir { get; private set; }

        // Whether the install allows online content (a policy, not the connection state).
        public bool CanUseInternet { get; private set; }

        // Content discs installed with the host.
        public MediaCollection Media { get; private set; }
    }

    // The host's content discs.
    public class MediaCollection : Collection<Disc>
    {
    }

    // One content disc: its label and its database file (relative to the Searches folder, or
    // rooted; null when the disc has no database).
    public class Disc
    {
        public string Label { get; set; }
        public string Database { get; set; }
    }
}
