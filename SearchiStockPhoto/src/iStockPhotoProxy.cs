/*
 * Declares an XML-RPC proxy whose two methods map to the service's test and search calls at one
 * fixed endpoint.
 */
using CookComputing.XmlRpc;

namespace SearchiStockPhoto
{
    [XmlRpcUrl("http://api.istockphoto.com/webservices/xmlrpc")]
    public interface iStockPhotoProxy : IXmlRpcProxy
    {
        [XmlRpcMethod("istockphoto.test.test", StructParams=true)]
        string Test( string apiKey, string text );

        /// <summary>
        /// Returns XML text; callers pass page numbers starting at one.
        /// </summary>
        [XmlRpcMethod("istockphoto.search.search", StructParams = true)]
        string Search(string apiKey, string text, object[] imagePropertyOptions, object[] fileTypeSizePrice, int page, int perPage);

    }
}
