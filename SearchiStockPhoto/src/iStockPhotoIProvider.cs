using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using CookComputing.XmlRpc;
using Cyrofen.Utilities;
using Providers;
using Providers.Helpers;

namespace SearchiStockPhoto
{
  // The SearchProviderAttribute exposes this class to CONNECT
  [SearchProvider]
  public class iStockPhoto : BaseWebProvider
  {
    #region Provider Properties
    public iStockPhoto() : base() { }

    public override string Title
    {
      get
      {
        return "iStock";
      }
    }

    public override Guid Guid
    {
      // A fixed value, so the host sees the same provider identity on every run.
      get { return new Guid("f3598760-89d1-427f-8333-3ffe509e7c4b"); }
    }

    public override bool IsDefaultChecked
    {
      get { return false; }
    }

    public override Uri Icon
    {
      get
      {
        // Pack URI Syntax = [scheme:][//authority]/package file path[#fragment]
        // package = application:///
        // package file path = [relative path to compiled location within plugin/]componentname;component/resourcename.extension
        // resource name is case sensitive
        return new System.Uri("pack://application:,,,/SearchiStockPhoto;component/iStockPhotoIcon.ico", UriKind.Absolute);
      }
    }

    public override Uri Logo
    {
      get
      {
        // Pack URI Syntax = [scheme:][//authority]/package file path[#fragment]
        // package = application:///
        // package file path = [relative path to compiled location within plugin/]componentname;component/resourcename.extension
        // resource name is case sensitive
        return new System.Uri("pack://application:,,,/SearchiStockPhoto;component/iStockPhotoLogo.png", UriKind.Absolute);
      }
    }

    public override string LandingPageShortText
    {
      get { return Resources.ShortText; }
    }

    public override string LandingPageLongText
    {
      get { return Resources.LongText; }
    }

    public override string LandingPageUnavailableTooltip
    {
      get { return null; }
    }

    public override string TradeMarkSymbol
    {
      get { return "®"; }
    }

    public override string WebSite
    {
      // base.Language is appended without encoding.
      get { return "http://apps.vendor.example/redirect?_redirect=command&function=istock&subfunction=splash&app=corelconnect&lang=" + base.Language; }
    }

    public override string TermsOfUse
    {
      get { return "http://apps.vendor.example/redirect?_redirect=command&function=istock&subfunction=tou&app=corelconnect&lang=" + base.Language; }
    }

    public override bool RequiresActivation
    {
      get { return false; }
    }

    #endregion

    #region ISearchProvider Implementation

    /// <summary>
    /// Must be overriden to return an ISearch object of the type defined per provider
    /// </summary>
    /// <returns></returns>
    public override ISearch NewSearch(ISearchFolder searchScope)
    {
      // searchScope is ignored; each search takes the provider's current language.
      return new iStockPhotoSearch(this, base.Language);
    }
    #endregion

    #region API Specific Functions

    /// <summary>
    /// Called to indicate whether the provider is able to connect to the external search site
    /// </summary>
    /// <returns>Returns true if a connection can be made, false otherwise</returns>
    public override bool CheckAvailability()
    {
      // Verify that there is connectivity for the duration of the search
      if (InternetMonitor.GetInstance().IsInternetConnected == true)
      {
        // Connect the XML-RPC proxy
        var proxy = (iStockPhotoProxy)XmlRpcProxyGen.Create(typeof(iStockPhotoProxy));
        try
        {
          // Use this test function to check provider availability and our TKey validity.
          // The null TKey will be rejected and caught by our error handler, everything else is ignored.
          string strResponse = proxy.Test("YOUR_ISTOCKPHOTO_API_KEY", "Success");
          // A reply that is not well-formed XML throws XmlException, which none of the handlers
          // catch.
          var docResponse = new System.Xml.XmlDocument();
          docResponse.LoadXml(strResponse);
          System.Xml.XmlNode resNodeText = docResponse.SelectSingleNode("//text");
          // If the reply has no text node, resNodeText is null and this line throws
          // NullReferenceException.
          if (resNodeText.InnerText == "Success")
          {
            return true;
          }
        }
        // The XML-RPC test function will reject anything other than "null" TKey.
        // We're using that behavior to warn us of a disconnected provider (i.e. bad IP address or domain name)
        catch (XmlRpcFaultException) { }

        // This will be thrown if the domain.com/xmlprc links (or just domain.com/ )are unreachable
        catch (XmlRpcException) { }

        // This is caught too when the iStockPhoto domain itself is unreachable
        catch (System.Net.WebException) { }
      }
      // Reached when there is no connection, when the echo does not match, or when one of the
      // three handled exceptions occurs.
      return false;
    }

    #endregion
  }

  /// <summary>
  /// Field names and order become the XML-RPC struct members sent in the search request.
  /// </summary>
  public struct FileTypeSizePrice
  {
    public string type; public string size; public string priceOption;
    public FileTypeSizePrice(string strType, string strSize, string strPriceOption)
    {
      type = strType; size = strSize; priceOption = strPriceOption;
    }
  }

  /// <summary>
  /// Sent as name/value pairs; a "true" value asks for that field in each image.
  /// </summary>
  public struct ImagePropertyOption
  {
    public string name; public string value;
    public ImagePropertyOption(string strName, string strValue)
    {
      name = strName; value = strValue;
    }
  }

  public class iStockPhotoSearch : ThreadedSearch
  {
    private int m_nNextPageToLoad;
    private string m_LangWebSite;
    /// <summary>
    /// Same resource as the provider's Logo, attached to every result.
    /// </summary>
    private System.Uri m_LogoURI = new System.Uri("pack://application:,,,/SearchiStockPhoto;component/iStockPhotoLogo.png", UriKind.Absolute);

    public iStockPhotoSearch(IProvider provider, string language)
    {
      Provider = provider;
      // Paging starts at 1, and the counter stays on this instance across calls.
      base.SupportsPaging = true;
      m_nNextPageToLoad = 1;

      // Setup the localized mapping table
      Hashtable SiteTable = new Hashtable();
      // Keys are upper-case codes and Hashtable lookups are case sensitive, so a lowercase code
      // falls back to English.
      SiteTable.Add("EN", "www.istockphoto.com");
      SiteTable.Add("FR", "francais.istockphoto.com");
      SiteTable.Add("DE", "deutsch.istockphoto.com");
      SiteTable.Add("ES", "espanol.istockphoto.com");
      SiteTable.Add("IT", "italiano.istockphoto.com");
      SiteTable.Add("BR", "portuguesbrasileiro.istockphoto.com");
      SiteTable.Add("JP", "nihongo.istockphoto.com");
      SiteTable.Add("PL", "jezykpolski.istockphoto.com");
      SiteTable.Add("RU", "russki.istockphoto.com");

      // Check if system language is contained in the site mapping table.  English is the default.
      m_LangWebSite = SiteTable.ContainsKey(language) ? (string)SiteTable[language] : "www.istockphoto.com";
    }
    ~iStockPhotoSearch()
    {
    }

    #region ISearch Implementation

    public override void OnSearch(Object sender, DoWorkEventArgs e)
    {
      // If neither Asset Type is present, abandon the search
      bool bVectors = AssetFilterList.Contains(AssetType.Vector);
      bool bPhotos = AssetFilterList.Contains(AssetType.Image);
      if (bPhotos == false && bVectors == false)
      {
        return; // Don't bother running the query
      }

      // Cancellation is checked before the proxy is created so a cancelled search makes no network
      // call.
      if (CancellationPending == true) return;

      // Connect the XML-RPC proxy
      var proxy = (iStockPhotoProxy)XmlRpcProxyGen.Create(typeof(iStockPhotoProxy));
      try
      {
        // Setup the ImagePropertyOption paramters: all combinations of these flags are supported
        object[] optionsParam = new object[3];
        var imgTitle = new ImagePropertyOption("title", "true");
        var imgSmThumb = new ImagePropertyOption("smallthumburl", "true");
        var imgLgThumb = new ImagePropertyOption("largethumburl", "true");
        optionsParam.SetValue(imgTitle, 0);// return image titles
        optionsParam.SetValue(imgSmThumb, 1);// return small thumb url
        optionsParam.SetValue(imgLgThumb, 2);// return large thumb url

        // Setup the FileTypeSizePrice parameter: any combination of these would work as far as I can tell
        // but these are actually the only three combinations we need to make that as of this writing have creative works.
        int nFTSPItems = 0;
        if (bVectors == true) nFTSPItems++;
        if (bPhotos == true) nFTSPItems++;
        // The array is sized to the selected asset types, so it holds one or two entries and never
        // has an empty slot.
        object[] ftspParam = new object[nFTSPItems];
        int n = 0;
        if (bVectors == true)
        {
          var illustration = new FileTypeSizePrice("Illustration [Vector]", "All", "All");
          // n is advanced as each entry is stored so that vectors, when present, come first and
          // photos follow without a gap.
          ftspParam.SetValue(illustration, n++);
        }
        if (bPhotos == true)
        {
          var photo = new FileTypeSizePrice("Image", "All", "All");
          ftspParam.SetValue(photo, n++);
        }

        // Build the query
        string strQueryText = "";
        foreach (string strWord in this.Tokens)
        {
          strQueryText = strQueryText + strWord + " ";
        }
        // Every token gets a trailing space, so the query ends with one; this check only catches
        // an empty token list.
        if (strQueryText == "") return; // No search data, don't bother with the web request

        base.Progress = 20;

        int nItemsRetrieved = 0;
        int nItemsToRetrieve = 0;
        do
        {
          // Issue the search, indicating which Asset Types we're looking for.
          string strResponse = proxy.Search("YOUR_ISTOCKPHOTO_API_KEY", strQueryText, optionsParam, ftspParam, m_nNextPageToLoad++, 25);
          var docResponse = new System.Xml.XmlDocument();
          docResponse.LoadXml(strResponse);

          // The returned server data contains one or more image results that contain titles and thumbnail URLs (or NULL if nothing found)
          System.Xml.XmlNode resNodeImageList = docResponse.SelectSingleNode("//imageList");
          // A missing imageList ends paging without throwing.
          if (resNodeImageList == null)
          {
            break; // Get out, nothing was found
          }

          // Get the total number of results (and store for indication of positive match found during an advanced UI search)
          int nTotalItemsAvail = Convert.ToInt32(resNodeImageList.Attributes["totalitems"].Value);
          if (nTotalItemsAvail <= 0)
          {
            break; // Get out, nothing was found
          }

          // Return the item of results
          TotalNumberResultsAvail = nTotalItemsAvail;
          // Caps this search at whichever is smaller, the results not yet held when it started or
          // MaxNumResultsToGet; e.g. 60 available, 25 held before it and a cap of 100 gives 35.
          nItemsToRetrieve = Math.Min((TotalNumberResultsAvail - Results.Count + nItemsRetrieved), MaxNumResultsToGet);

          // Else, we have an item, or the page worth's thereof... iterate through the results requested
          System.Xml.XmlNodeList resNodesImages = docResponse.SelectNodes("//image");
          foreach (System.Xml.XmlNode resNodeOneImage in resNodesImages)
          {
            // Stops adding items from this page; the check after the loop then leaves the outer
            // paging loop.
            if (CancellationPending == true)
            {
              break;
            }

            // Reading .Value on a missing attribute throws NullReferenceException, which none of
            // the catch clauses below handle.
            string strName = resNodeOneImage.Attributes["title"].Value;
            string strFileID = resNodeOneImage.Attributes["fileid"].Value;
            string strThumbUrl = resNodeOneImage.Attributes["smallthumburl"].Value;
            string strEnlargeUrl = resNodeOneImage.Attributes["largethumburl"].Value;
            // Create the item page URL on iStockPhoto based on the localized site
            string strItemPageUrl = "http://" + m_LangWebSite + "/file_closeup.php?id=" + resNodeOneImage.Attributes["fileid"].Value + "&source=corelimage";
            // Get filename from the Web URL, and add extension later when we know the final URL to download
            string strFilename = Path.GetFileName(strEnlargeUrl);

            // Every result is typed as AssetType.Image, vector illustrations included.
            WebItem coItem = new WebItem(Provider, strFileID, strName, AssetType.Image, null, strItemPageUrl, strEnlargeUrl, strThumbUrl, strFilename, true, 0);

            // Normal steps to add item to results
            var aWebItem = new WebItemViewModel(Provider, coItem);
            aWebItem.Logo = m_LogoURI;
            Results.Add(aWebItem);
            nItemsRetrieved++;
          }

          // Note the progress completed so far, from 20 to 100
          Progress = 20 + 80d * Math.Min(nItemsRetrieved, nItemsToRetrieve) / Math.Max(nItemsToRetrieve, 1);

          // If the operation was cancelled mid-process, we want to remove the searching icon and indicate cancellation for the results being returned (if any)
          if (CancellationPending == true)
          {
            break;
          }

        } while (nItemsRetrieved < nItemsToRetrieve);
      }
      // The XML-RPC test function will reject anything other than "null" TKey.
      // We're using that behavior to warn us of a disconnected provider (i.e. bad IP address or domain name)
      catch (XmlRpcFaultException) { }

      // This will be thrown if the domain.com/xmlprc links (or just domain.com/ )are unreachable
      catch (XmlRpcException) { }

      // This is caught too when the iStockPhoto domain itself is unreachable
      catch (System.Net.WebException) { }

      // Indicate search has completed
      Progress = 100; // Required to indicate completion to the search framework
    }

    public IProvider Provider { get; private set; }

    public override bool SupportsFilenameWildcards { get { return false; } }

    #endregion
  }
}
