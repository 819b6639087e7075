using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace JiwaWebservice
{
    // ESD data requests, served under WEBSERVICE_URL_DIRECTORY
    [ServiceContract]
    public interface IESDWebServiceEndPoints
    {
        [OperationContract]
        [WebGet(UriTemplate = "getWebserviceStatus")]
        Message getWebserviceStatus();

        [OperationContract]
        [WebGet(UriTemplate = "getProductAccountPricing")]
        Message getProductAccountPricing();
    }

    // management console pages and requests, served under WEBSERVICE_UI_URL_DIRECTORY
    [ServiceContract]
    public interface IESDWebServiceUIEndPoints
    {
        [OperationContract]
        [WebGet(UriTemplate = "authenticateUILogin")]
        Message authenticateUILogin();

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "saveUISettings")]
        Message saveUISettings(Stream requestBody);

        [OperationContract]
        [WebGet(UriTemplate = "login")]
        Stream getUIWebPageLogin();

        [OperationContract]
        [WebGet(UriTemplate = "settings")]
        Stream getUIWebPageSettings();

        [OperationContract]
        [WebGet(UriTemplate = "assets/{fileName}")]
        Stream getUIAssetFile(string fileName);
    }
}
