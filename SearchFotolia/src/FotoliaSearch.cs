/*
 * Runs one keyword search on a background worker, fetching results from the web API in pages of
 * 25. Paging stops when the expected count is reached, when a page fails or reports no matches, or
 * when cancellation is requested. From the language code, the constructor fixes the regional host
 * used to rewrite result links and the numeric language ID sent with each request. Each page's
 * JSON entries become WebItem view models appended to the shared Results list, while Progress
 * climbs from 20 to 100. The page counter lives in the instance, so a later OnSearch on the same
 * object continues from the next page instead of restarting.
 */
using Providers;
using Providers.Helpers;
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;

namespace SearchFotolia
{
    public class FotoliaSearch : ThreadedSearch
    {


        public FotoliaSearch(IProvider provider, string language)
            : base()
        {          
            Provider = provider;
            // The counter starts at zero so the first request uses offset 0.
            SupportsPaging = true;
            m_nNextPageToLoad = 0;

            // Setup web site
            Hashtable Lang_ALT = new Hashtable();
            Lang_ALT.Add("EN", "us.fotolia.com");
            Lang_ALT.Add("FR", "fr.fotolia.com");
            Lang_ALT.Add("DE", "de.fotolia.com");
            Lang_ALT.Add("ES", "es.fotolia.com");
            Lang_ALT.Add("IT", "it.fotolia.com");
            Lang_ALT.Add("BR", "br.fotolia.com");
            Lang_ALT.Add("JP", "jp.fotolia.com");
            Lang_ALT.Add("PL", "pl.fotolia.com");
            Lang_ALT.Add("RU", "ru.fotolia.com");
            Lang_ALT.Add("CT", "cn.fotolia.com");
            Lang_ALT.Add("CS", "cn.fotolia.com");
            Lang_ALT.Add("TR", "tr.fotolia.com");
            Lang_ALT.Add("KR", "kr.fotolia.com");

            // Keys match exactly, so a lowercase or unlisted code falls back to the API host; CT
            // and CS share one host.
            m_LangWebSite = (Lang_ALT.ContainsKey(language)) ? (string)Lang_ALT[language] : "api.fotolia.com";

            // Setup language ID
            switch (language)
            {
                case "FR":
                    m_LangID = 1;
                    break;
                case "DE":
                    m_LangID = 4;
                    break;
                case "ES":
                    m_LangID = 5;
                    break;
                case "IT":
                    m_LangID = 6;
                    break;
                case "BR":
                    m_LangID = 8;
                    break;
                case "JP":
                    m_LangID = 9;
                    break;
                case "PL":
                    m_LangID = 11;
                    break;
                case "RU":
                    m_LangID = 12;
                    break;
                case "CT":
                    m_LangID = 13;
                    break;
                case "CS":
                    m_LangID = 13;
                    break;
                case "TR":
                    m_LangID = 14;
                    break;
                case "KR":
                    m_LangID = 15;
                    break;
                default:
                    m_LangID = 2; // english
                    break;
            }
        }

        ~FotoliaSearch()
        {
        }

        #region Public properties

        public IProvider Provider { get; private set; }

        /// <summary>
        /// Supports filename wildcards?
        /// </summary>
        public override bool SupportsFilenameWildcards
        {
            get { return false; }
        }
        #endregion

        #region Search

        public override void OnSearch(object sender, DoWorkEventArgs e)
        {
            // Only photo and illustration filters are served; a search wanting neither returns
            // before any request and leaves Progress untouched.
            bool bWantsPhoto = AssetFilterList.Contains(AssetType.Photo);
            bool bWantsIllustration = AssetFilterList.Contains(AssetType.Illustration);
            if (!(bWantsIllustration || bWantsPhoto))
                return;

            if (CancellationPending)
                return;

        	// Make search query
            string strQuery = "";
            // Tokens are joined with spaces, leaving one trailing space; with no tokens the query
            // stays empty and the method returns below.
            foreach (string token in Tokens)
            {
                strQuery += token + " ";
            }

            if (strQuery == "")
                return;

            Progress = 20;

            int nFotoFound = 0;
            int nFotoToGet = 0;
            int iPageSize = 25; // page size

            do
            {
                // search offset
                int iOffset = iPageSize * m_nNextPageToLoad++;

                // build API call
                string url = Fotolia.BaseURL + @"search/getSearchResults";
                // Bracketed parameter names are written already percent-encoded; only the words
                // value is escaped at run time.
                url = url + @"?search_parameters%5Blanguage_id%5D=" + m_LangID;
                url = url + @"&search_parameters%5Blimit%5D=" + iPageSize;
                url = url + @"&search_parameters%5Boffset%5D=" + iOffset;
                url = url + @"&search_parameters%5Bwords%5D=" + Uri.EscapeDataString(strQuery);
                // Both content-type filters are added when both asset types are wanted.
                if (bWantsIllustration)
                    url += @"&search_parameters%5Bfilters%5D%5Bcontent_type:vector%5D=1";
                if (bWantsPhoto)
                    url += @"&search_parameters%5Bfilters%5D%5Bcontent_type:photo%5D=1";

                // Make call
                Dictionary<string, object> deserializedObject = ((Fotolia)Provider).FotoliaAPICall(url);
                // A failed or empty response ends paging, and Progress then jumps to 100.
                if (deserializedObject == null)
                {
                    // cancel search
                    break;
                }

                // Make sure we have more than zero results
                int nb_results = System.Convert.ToInt32(deserializedObject["nb_results"]);
                if (nb_results <= 0)
                {
                    // no results
                    break;
                }

                // Total results
                TotalNumberResultsAvail = nb_results;

                // Get number of results: those not yet held when this search started
                nFotoToGet = Math.Min(TotalNumberResultsAvail - Results.Count + nFotoFound, MaxNumResultsToGet);

                // Parse results
                foreach (var kv in deserializedObject)
                {
                    if (CancellationPending)
                        break;

                    // skip uninteresitng results
                    if (kv.Key == "navigation_links" || kv.Key == "nb_results")
                        continue;

                    Dictionary<string, object> result = (Dictionary<string, object>)kv.Value;
                    string id = result["id"].ToString();
                    string title = (string)result["title"];
                    string tnurl = (string)result["thumbnail_url"];
                    string previewURL = (string)result["thumbnail_400_url"];
                    // The affiliation link is pointed at the regional host chosen in the
                    // constructor, whether it names the API host or the US host.
                    string info = ((string)result["affiliation_link"]).Replace("api.fotolia.com", m_LangWebSite).Replace("us.fotolia.com", m_LangWebSite);
                    // The file name is the last path segment of the preview URL.
                    string filename = System.IO.Path.GetFileName(previewURL);
                    // Only media_type_id 3 maps to Illustration; every other value becomes Photo.
                    AssetType asset_type = (result["media_type_id"].ToString()=="3") ? AssetType.Illustration: AssetType.Photo;

                    // Create item
                    WebItem newItem = new WebItem(Provider, id, title,                        // id & title
                                        asset_type,                                           // asset type 
                                        null, info, previewURL, tnurl,                        // URLs
                                        filename, true, 0);                                   // Downloadable?
                    WebItemViewModel itemViewModel = new WebItemViewModel(Provider, newItem);
                    // Every item gets the same logo URI held by this search.
                    itemViewModel.Logo = m_LogoURI;

                    Results.Add(itemViewModel);
                    nFotoFound++;
                }

                // update UI: from 20 to 100 as the results arrive
                Progress = 20 + 80d * Math.Min(nFotoFound, nFotoToGet) / Math.Max(nFotoToGet, 1);
                if (CancellationPending)
                    break;

            } while (nFotoFound < nFotoToGet);

            // Done!
            Progress = 100;
        }
        #endregion

        #region Member variables

        private Uri  m_LogoURI = new Uri(@"pack://application:,,,/SearchFotolia;component/FotoliaLogo.png", UriKind.Absolute);
        /// <summary>
        /// Persists across OnSearch calls, which is what lets a later call resume paging where the
        /// last one stopped.
        /// </summary>
        private int  m_nNextPageToLoad;
        private string m_LangWebSite;
        private int m_LangID;
        #endregion

    }
}
