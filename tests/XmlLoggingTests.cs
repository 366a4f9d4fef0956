/*
 * Checks that the XmlConversionFromClassOjects method on each service turns a request object into
 * XML. The result carries the service's namespace and the values that were set, and a null request
 * gives an empty string.
 */
using FedexOnlineServiceHelper;
using Xunit;

namespace FedexOnlineServiceHelper.Tests
{
    public class XmlLoggingTests
    {
        [Fact]
        public void XmlConversionGivesTheRequestXmlWithItsValuesAndEmptyForNull()
        {
            ShipService.ProcessShipmentRequest shipRequest = new ShipService.ProcessShipmentRequest
            {
                TransactionDetail = new ShipService.TransactionDetail { CustomerTransactionId = "ORD-7" },
                Version = new ShipService.VersionId()
            };
            RateService.RateRequest rateRequest = new RateService.RateRequest
            {
                RequestedShipment = new RateService.RequestedShipment { PackageCount = "3" }
            };

            string shipXml = new FedexOnlineService().XmlConversionFromClassOjects(shipRequest);
            string rateXml = new FedexOnlineRateService().XmlConversionFromClassOjects(rateRequest);

            // The expected namespace comes from each service class's Ns constant.
            Assert.Matches("<ProcessShipmentRequest [^>]*xmlns=\"" + ShipService.ShipService.Ns + "\"", shipXml);
            Assert.Contains("<CustomerTransactionId>ORD-7</CustomerTransactionId>", shipXml);
            // VersionId was created with no values set, so the "ship" ServiceId comes from its own
            // defaults.
            Assert.Contains("<ServiceId>ship</ServiceId>", shipXml);
            Assert.Matches("<RateRequest [^>]*xmlns=\"" + RateService.RateService.Ns + "\"", rateXml);
            Assert.Contains("<PackageCount>3</PackageCount>", rateXml);
            Assert.Equal(string.Empty, new FedexOnlineService().XmlConversionFromClassOjects(null));
            Assert.Equal(string.Empty, new FedexOnlineRateService().XmlConversionFromClassOjects(null));
        }
    }
}
