using System.Collections.Generic;
using System.Linq;
using EcommerceStandardsDocuments;
using JiwaWebservice;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JiwaWebservice.Tests
{
    [Collection("service")]
    public class PricingTests
    {
        public PricingTests(ServiceFixture service) { }

        private static JObject getPricing(string db1SchemaName, string db2Host)
        {
            ESDWebServiceSettings.JIWA_DB1_HOST = ServiceFixture.STAND_IN_HOST;
            ESDWebServiceSettings.JIWA_DB1_SCHEMA_NAME = db1SchemaName;
            ESDWebServiceSettings.JIWA_DB2_HOST = db2Host;
            ESDWebServiceSettings.JIWA_DB2_SCHEMA_NAME = "jiwa2";
            try
            {
                return ServiceFixture.json("esd/getProductAccountPricing");
            }
            finally
            {
                ESDWebServiceSettings.JIWA_DB1_HOST = ESDWebServiceSettings.JIWA_DB2_HOST = "";
            }
        }

        [Fact]
        public void pricingComesFromOneOrTwoDatabasesAndFailsOnAnUnknownOne()
        {
            JObject pricing = getPricing("jiwa1", "");
            Assert.Equal(1, (int)pricing["resultStatus"]);
            Assert.Equal(4, (int)pricing["totalDataRecords"]);
            Assert.Equal(new[] { "DP1", "DP2", "CP1", "CP2" }, pricing["dataRecords"].Select(record => (string)record["referenceID"]));
            Assert.Equal(new[] { "C001", "C002" }, pricing["priceGroups"]["RETAIL"].ToObject<string[]>());
            Assert.StartsWith("keyProductID,", (string)pricing["configs"]["dataFields"]);

            pricing = getPricing("jiwa1", ServiceFixture.STAND_IN_HOST);
            Assert.Equal(6, (int)pricing["totalDataRecords"]);
            Assert.Equal(16.5m, (decimal)pricing["dataRecords"].Single(record => (string)record["keyPriceGroupID"] == "PG2-RETAIL")["price"]);
            Assert.Equal(new[] { "D201" }, pricing["priceGroups"]["PG2-RETAIL"].ToObject<string[]>());

            Assert.Equal(500, (int)getPricing("missing", "")["resultStatus"]);
        }

        [Fact]
        public void generatorAppliesDebtorAndClassificationPriceRules()
        {
            JiwaPricingGenerator generator = new JiwaPricingGenerator();
            Assert.True(generator.loadDataFromDatabase(ServiceFixture.STAND_IN_HOST, "jiwa1", "sa", ""));
            Dictionary<string, string[]> priceGroups;
            List<ESDRecordPrice> records;
            generator.generateCustomerAccountProductPricingFromPricingRules(out priceGroups, out records);

            ESDRecordPrice debtorPrice = records.Single(record => record.referenceID == "DP2");
            Assert.Equal(new object[] { "P200", "C003", null, 45m, 10m, "IN_DebtorPrice" },
                new object[] { debtorPrice.keyProductID, debtorPrice.keyAccountID, debtorPrice.keyPriceGroupID, debtorPrice.price, debtorPrice.quantity, debtorPrice.referenceType });
            ESDRecordPrice classPrice = records.Single(record => record.referenceID == "CP2");
            Assert.Equal(new object[] { "P300", null, "TRADE", 6.8m, 5m, "IN_DebtorClassPrice" },
                new object[] { classPrice.keyProductID, classPrice.keyAccountID, classPrice.keyPriceGroupID, classPrice.price, classPrice.quantity, classPrice.referenceType });
            Assert.DoesNotContain(records, record => record.referenceID == "CP3");
            Assert.Equal(new[] { "RETAIL", "TRADE" }, priceGroups.Keys.OrderBy(key => key));
            Assert.Equal(new[] { "C003" }, priceGroups["TRADE"]);
        }

        [Fact]
        public void generatorLoadFailsForADatabaseTheServerDoesNotHave()
        {
            Assert.False(new JiwaPricingGenerator().loadDataFromDatabase(ServiceFixture.STAND_IN_HOST, "missing", "sa", ""));
        }
    }
}
