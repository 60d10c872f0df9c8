using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

namespace Providers
{
  //
  //  CachedMetaData (for provider "CachedFileInfo.txt" files, within json syntax)
  //
  [DataContract]
  public class CachedMetaData
  {
    //
    //  Special members
    //
    public CachedMetaData()
    {
    }

    //
    //  Public asset type
    //
    [DataMember]
    public string AssetType { get; set; }

    //
    //  Public asset sub-type - an asset can have a sub-type that is distinctly different
    //  from other members in the asset type - for example Template_StockArt or Template_Scrapbook,
    //  which are Template_USF assets, but have attributes in common that makes them unique - any
    //  asset can potentially have sub-types, grouped below by asset type in the PublicAssetType enum
    //
    [DataMember]
    public string AssetSubType { get; set; }
    
    //
    //  Title of asset
    //
    [DataMember]
    public string Title { get; set; }

    //
    //  Version of application that saved the file
    //
    [DataMember]
    public double CoreVersion { get; set; }

    //
    //  Pages
    //
    [DataMember]
    public int NumPages { get; set; }

    //
    //  Dimensions
    //
    [DataMember]
    public string PageDimensions { get; set; }

    //
    //  Page size name
    //
    [DataMember]
    public string PageSizeName { get; set; }

    //
    //  Page orientation
    //
    [DataMember]
    public int PageOrientation { get; set; }

    //
    //  Page width
    //
    [DataMember]
    public double PageWidth { get; set; }

    //
    //  Page height
    //
    [DataMember]
    public double PageHeight { get; set; }

    //
    //  Sided-ness
    //
    [DataMember]
    public string Template_Sided { get; set; }

    //
    //  Number of folds
    //
    [DataMember]
    public string Template_Folds { get; set; }

    //
    //  Template industry
    //
    [DataMember]
    public string Template_Industry { get; set; }

    //
    //  Template type
    //
    [DataMember]
    public string Template_Type { get; set; }

    //
    //  To string
    //
    public override string ToString()
    {
      // Produces the same JSON form as the cached files, with the DataMember properties as fields.
      var serializer = new DataContractJsonSerializer(typeof(CachedMetaData));
      MemoryStream stream = new MemoryStream();
      serializer.WriteObject(stream, this); 
      // DataContractJsonSerializer writes UTF-8, so decoding with UTF-8 returns the JSON text
      // unchanged.
      string json = Encoding.UTF8.GetString(stream.ToArray());
      // Closed only on success; an exception from WriteObject leaves the memory stream to the
      // garbage collector.
      stream.Close();
      return json;
    }
  }
}
