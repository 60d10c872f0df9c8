namespace Providers
{
  //
  //  Kinds of assets that providers return and searches filter on
  //
  public enum AssetType
  {
    Unknown,
    Undefined,
    Photo,
    Image,
    Illustration,
    Vector,
    VectorPattern,
    BitmapPattern,
    PhotoObject,
    PhotoFrame,
    ImageList,
    Template,
    Font,
    Fill,
    ContentPack,
    Extension,
    Plugin,
    Application,
    Plan,
    AdSpace
  }

  //
  //  Sub-types that set some assets of one asset type apart, such as the kinds of fill
  //
  public enum AssetSubType
  {
    None,
    BitmapFill,
    VectorFill,
    FountainFill
  }

  //
  //  User action a folder or a search can be filtered by
  //
  public enum UserAction
  {
  }

  //
  //  Where a hybrid search looks - the default value searches both local and online
  //
  public enum SearchSource
  {
    LocalAndOnline,
    LocalOnly,
    OnlineOnly
  }
}
