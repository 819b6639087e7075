using System;
using EcommerceStandardsDocuments;

namespace JiwaWebservice
{
    /// <summary>
    /// Constants of the ESD web service: result statuses, request and console stage ids, and the
    /// texts that describe them.
    /// </summary>
    public class ESDWebServiceConstants
    {
        // result statuses placed in ESD documents
        public const int ESD_DATA_TYPE_SUCCESS = ESDConstants.ESD_STATUS_SUCCESS;
        public const int ESD_DATA_TYPE_STATUS_CODE = 100;
        public const int ESD_NETWORK_ERROR_NOT_AUTHORIZED = 401;
        public const int ESD_NETWORK_ERROR_FAILED_TO_PERFORM = 500;

        // requests
        public const int ESDOCUMENT_MESSAGE_DEFAULT_ERROR = 0;
        public const int ESD_NETWORK_CONSOLE_SERVICE_ESD_REQUEST_TEST_WEBSERVICE = 1;
        public const int ESD_NETWORK_CONSOLE_SERVICE_ESD_REQUEST_PRODUCT_PRICE = 2;
        public const int ESD_UI_CONSOLE_SERVICE_ESD_REQUEST_UI_LOGIN_ATTEMPT = 3;

        // console message stages
        public const int ESD_NETWORK_CONSOLE_SERVICE_INFORMATIVE = 1;
        public const int ESD_NETWORK_CONSOLE_SERVICE_FINISH = 2;

        // http responses
        public const string ESD_ENDPOINT_CONTENT_TYPE_JSON = "application/json";
        public const string ESD_ENDPOINT_RESPONSE_COMPRESSION_GZIP = "gzip";
        public const string ESD_ENDPOINT_FAILURE_JSON = "{\"resultStatus\":500,\"message\":\"The response could not be serialized.\"}";

        private static string getRequestName(int request)
        {
            switch (request)
            {
                case ESD_NETWORK_CONSOLE_SERVICE_ESD_REQUEST_TEST_WEBSERVICE: return "Web service status check";
                case ESD_NETWORK_CONSOLE_SERVICE_ESD_REQUEST_PRODUCT_PRICE: return "Customer account product pricing";
                case ESD_UI_CONSOLE_SERVICE_ESD_REQUEST_UI_LOGIN_ATTEMPT: return "Management console login";
                default: return "Request";
            }
        }

        // gets a readable message for the result of a request
        public static string getESDocumentMessage(int request, int status)
        {
            switch (status)
            {
                case ESD_DATA_TYPE_SUCCESS: return getRequestName(request) + " succeeded.";
                case ESD_DATA_TYPE_STATUS_CODE: return getRequestName(request) + " is being processed.";
                case ESD_NETWORK_ERROR_NOT_AUTHORIZED: return getRequestName(request) + " refused: the request is not authorised.";
                case ESD_NETWORK_ERROR_FAILED_TO_PERFORM: return getRequestName(request) + " failed to be performed.";
                default: return getRequestName(request) + " could not be completed (status " + status + ").";
            }
        }

        // writes a dated line about a request's stage to the console
        public static void outputConsoleMessage(int request, int stage, string message)
        {
            Console.WriteLine(DateTime.Now.ToString(ESDWebServiceSettings.WEBSERVICE_DATE_LOG_FORMAT) + " " + getRequestName(request)
                + (stage == ESD_NETWORK_CONSOLE_SERVICE_FINISH ? " finished" : " started") + (String.IsNullOrEmpty(message) ? "" : ": " + message));
        }
    }
}
