// Stand-in for the outside EcommerceStandardsDocuments library, which no registry serves:
// only the members that the service calls, written from its callers.
using System.Collections.Generic;

namespace EcommerceStandardsDocuments
{
    public class ESDConstants
    {
        public const int ESD_STATUS_ERROR = 0;
        public const int ESD_STATUS_SUCCESS = 1;
        public const int ESD_STATUS_RECOVERABLE_ERROR = 2;
        public const int ESD_STATUS_UNRECOVERABLE_ERROR = 3;
    }

    public class ESDocumentConstants
    {
        public enum ESDDATATYPE { ESD_ERROR_MESSAGE = 0 }
        public enum ESD_STATUS { ESD_UNAUTHORISED = 4, ESD_UNABLE_TO_PROCESS_BECAUSE_INVALID_FIELD_VALUES = 5, ESD_XML_CONTAINS_UNEXPECTED_VALUES = 6 }
    }

    public class ESDocument
    {
        public int resultStatus;
        public string message;

        public ESDocument(int resultStatus, string message)
        {
            this.resultStatus = resultStatus;
            this.message = message;
        }
    }

    public class ESDRecordPrice
    {
        public string keyProductID;
        public string keyAccountID;
        public string keySellUnitID;
        public string keyPriceGroupID;
        public decimal price;
        public decimal quantity;
        public string referenceID;
        public string referenceType;
    }

    public class ESDocumentPrice : ESDocument
    {
        public ESDRecordPrice[] dataRecords;
        public int totalDataRecords;
        public Dictionary<string, string[]> priceGroups;
        public Dictionary<string, string> configs;

        public ESDocumentPrice(int resultStatus, string message, ESDRecordPrice[] dataRecords, Dictionary<string, string> configs) : base(resultStatus, message)
        {
            this.dataRecords = dataRecords;
            this.totalDataRecords = dataRecords.Length;
            this.configs = configs;
        }
    }
}
