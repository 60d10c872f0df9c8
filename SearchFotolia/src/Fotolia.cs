/*
 * Registers a search provider that describes itself to the host through titles, identifiers,
 * icons, landing texts and web links, and hands out a FotoliaSearch for each search. FotoliaSearch
 * builds request URLs under BaseURL and passes them to FotoliaAPICall. That call sends one
 * authenticated GET, reads the body as UTF-8 and deserializes the JSON into a dictionary. Any
 * exception on that path marks the provider unavailable and returns null, which the search takes
 * as the signal to stop paging. CheckAvailability itself looks only at the shared internet
 * monitor.
 */
using Providers;
using Providers.Helpers;
using Cyrofen.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

namespace SearchFotolia
{        
    [SearchProvider()]
    public class Fotolia : BaseWebProvider
    {
        public Fotolia() : base()
        {
        }

        #region Public properties

        /// <summary>
        /// Static, so FotoliaSearch can build endpoint URLs without a provider instance; callers
        /// append a relative path, so the trailing slash must stay.
        /// </summary>
        public static string BaseURL { get { return "https://api.fotolia.com/Rest/1/"; } }

        public override string Title
        {
            get { return "Fotolia"; }
        }

        public override string FeatureID
        {
            get { return "Fotolia2"; }
        }

        public override Guid Guid
        {
            // A new Guid is parsed on every get, but from a fixed literal, so every call returns
            // an equal value.
            get { return new Guid("f0c6c664-a977-4a7e-85d4-7cca646970bc"); }
        }

        public override bool IsDefaultChecked
        {
            get { return false; }
        }

        public override Uri Icon
        {
            // Pack URI naming an icon resource compiled into the SearchFotolia assembly; a new Uri
            // object is created on each get.
            get { return new Uri(@"pack://application:,,,/SearchFotolia;component/FotoliaIcon.ico", UriKind.Absolute); }
        }

        public override Uri Logo
        {
            get { return new Uri(@"pack://application:,,,/SearchFotolia;component/FotoliaLogo.png", UriKind.Absolute); }
        }

        public override string LandingPageShortText
        {
            get { return SearchFotolia.Resources.ShortText; }
        }

        public override string LandingPageLongText
        {
            get { return SearchFotolia.Resources.LongText; }
        }

        public override string LandingPageUnavailableTooltip
        {
            get { return null; }
        }

        public override string WebSite
        {
            // The current Language is appended as the last query value, so the link follows the
            // provider's language setting.
            get { return "http://apps.vendor.example/redirect?_redirect=command&function=fotolia&subfunction=splash&app=assetbrowser&lang=" + Language; }
        }

        public override string TermsOfUse
        {
            get { return "http://apps.vendor.example/redirect?_redirect=command&function=fotolia&subfunction=tou&app=assetbrowser&lang=" + Language; }
        }

        public override bool RequiresActivation
        {
            get { return false; }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// The search scope is not used; every search receives this provider and its Language,
        /// which FotoliaSearch maps to a regional host and a numeric language ID.
        /// </summary>
        public override ISearch NewSearch(ISearchFolder searchScope)
        {
            return new FotoliaSearch(this, Language);
        }
        /// <summary>
        /// Make Fotolia API Call
        /// </summary>
        public Dictionary<string, object> FotoliaAPICall(string url)
        {
            Dictionary<string, object> deserializedObject = null;

            try
            {
                // Build and send the web request.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                // Set up credential
                CredentialCache credentialCache = new CredentialCache();
                // Credentials are registered for Basic authentication against exactly this URL,
                // with the key as user name and an empty password.
                credentialCache.Add(new Uri(url), "Basic", new NetworkCredential("YOUR_FOTOLIA_API_KEY", ""));
                request.Credentials = credentialCache;

                string responseString = null;

                // GetResponse throws a WebException on network failure or a non-success HTTP
                // status, and that sends control to the catch below.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(stream, System.Text.Encoding.UTF8))
                        {
                            responseString = streamReader.ReadToEnd();
                            streamReader.Close();
                        }

                        stream.Close();
                    }

                    response.Close();

                    // An empty body leaves the result null, so the caller stops just as it would
                    // after a failure, but IsAvailable is not changed.
                    if (!string.IsNullOrEmpty(responseString))
                    {
                        System.Web.Script.Serialization.JavaScriptSerializer serializer = new JavaScriptSerializer();
                        // The cast assumes the top-level JSON is an object; an array or scalar
                        // makes the cast throw, which the catch below handles.
                        deserializedObject = (Dictionary<string, object>)serializer.DeserializeObject(responseString);
                    }
                }
            }
            catch (Exception )
            {
                // something goes wrong - assume connection is down?
                IsAvailable = false;
            }
            // Null means either failure or an empty body, so callers must check it before
            // indexing.
            return deserializedObject;
        }


        public override bool CheckAvailability()
        {
            // Only the process-wide internet monitor is consulted; no request is made here, and
            // IsAvailable is not touched.
            if (!InternetMonitor.GetInstance().IsInternetConnected)
            {
                return false;
            }
            return true;
        }
        #endregion
    }
}
