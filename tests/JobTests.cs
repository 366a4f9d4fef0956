/*
 * Runs each shipping job against a local FedexStandInServer that the fixture starts once for the
 * whole test class. Each test builds a fresh two-package shipment, calls label generation, rating,
 * voiding or the day close, and checks the package fields those calls fill, the error string and
 * the keys left in the log dictionary. The last test reads the logged request bodies to check how
 * values are written on the wire.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FedexOnlineServiceHelper;
using FedexStandIn;
using Xunit;

namespace FedexOnlineServiceHelper.Tests
{
    /// <summary>
    /// Starts the carrier stand-in on the port that the tests' App.config names.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        /// <summary>
        /// Because the fixture holds one server for the class, every test talks to the same server
        /// and its state, such as voided numbers and open shipments.
        /// </summary>
        readonly FedexStandInServer server = new FedexStandInServer("http://localhost:8932/");

        public StandInFixture()
        {
            // xUnit builds the fixture before the first test of the class, so the server is
            // listening before any request is sent.
            server.Start();
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    /// <summary>
    /// Each job as a caller runs it against the stand-in, then the rules and error paths they rest on.
    /// </summary>
    public class JobTests : IClassFixture<StandInFixture>
    {
        /// <summary>
        /// The helpers receive this dictionary by ref. Tests compare its Keys with an ordered
        /// array, so they depend on entries being added request first, then response, package by
        /// package.
        /// </summary>
        Dictionary<string, string> log = new Dictionary<string, string>();
        /// <summary>
        /// The error string stays empty after a call that succeeds, and each test checks it after
        /// its calls.
        /// </summary>
        string error = string.Empty;

        /// <summary>
        /// Two packages: the first with a blank invoice number and a half-inch length, the second
        /// with a declared value; the recipient's second address line is blank.
        /// </summary>
        static FedexOnlineItemsModel Shipment(string accountNumber = "700000002")
        {
            // OrderRef is "T" plus the first six hex digits of a new Guid, for example "T3f9a1c",
            // so every shipment gets a different reference. The blank second address line, the
            // 10.5 length, the missing invoice number on the first package and the declared value
            // on the second are the inputs the wire test checks. The day-close test passes its own
            // account number instead of the default.
            return new FedexOnlineItemsModel
            {
                OrderRef = "T" + Guid.NewGuid().ToString("N").Substring(0, 6),
                Name = "RMA-9",
                ToFullName = "Dana Reyes",
                ToAddress1 = "1450 Market St",
                ToAddress2 = "",
                ToAddress3 = "Dock 4",
                ToCity = "Denver",
                ToState = "CO",
                ToCountry = "US",
                ToPostalcode = "80202",
                From_Fullname = "Returns Desk",
                From_Address1 = "200 Commerce Way",
                From_City = "Memphis",
                From_State = "TN",
                From_Country = "US",
                From_Postalcode = "38118",
                ShipBillWeight = 12.5M,
                AccountDetails = new FedExAccount { AccountNumber = accountNumber, MeterNumber = "100000001", UserCredentialKey = "key", UserCredentialPassword = "password" },
                PackageDetails = new List<PackageDetails>
                {
                    new PackageDetails { OrderId = "9", ReferenceNumber = "REF-1", WeightLb = 5M, Length = 10.5M, Width = 10M, Height = 6M },
                    new PackageDetails { OrderId = "9", InvoiceNumber = "INV-9", WeightLb = 7.5M, Length = 16M, Width = 12M, Height = 10M, SetDeclaredValue = true, DeclaredValue = 250M }
                }
            };
        }

        /// <summary>
        /// Distinct().Count() equal to 2 means the two packages received different tracking
        /// numbers. Substring(0, 4) throws if a label file is shorter than four characters, which
        /// also fails the test.
        /// </summary>
        static void AssertShipped(FedexOnlineItemsModel items)
        {
            Assert.Equal(ShipStatus.Success, items.ShipStatus);
            Assert.Equal(2, items.PackageDetails.Select(p => p.TrackingNumber).Distinct().Count());
            foreach (PackageDetails package in items.PackageDetails)
            {
                Assert.Matches("^[0-9]{12}$", package.TrackingNumber);
                Assert.Equal("%PDF", File.ReadAllText(package.ShippinglabelPath).Substring(0, 4));
                Assert.True(package.ShippingCharge > 0);
            }
        }

        [Fact]
        public void GenerateLabelShipsEachPackageWithItsLabelChargeAndDelivery()
        {
            FedexOnlineItemsModel items = Shipment();

            new FedexOnlineService().GenerateLabel(items, ref log, ref error);

            Assert.Equal(string.Empty, error);
            AssertShipped(items);
            Assert.All(items.PackageDetails, package => Assert.NotEmpty(package.DeliveryDate));
            // Every package's MasterTrackingId equals the first package's tracking number, so the
            // second package joins the first one's shipment. Log keys number packages from 1.
            Assert.All(items.PackageDetails, package => Assert.Equal(items.PackageDetails[0].TrackingNumber, package.MasterTrackingId));
            Assert.Equal(new[] { "Ship-Request-Pack1", "Ship-Response-Pack1", "Ship-Request-Pack2", "Ship-Response-Pack2" }, log.Keys);
        }

        [Fact]
        public void GenerateLabelRestShipsEachPackageWithItsLabelAndCharge()
        {
            FedexOnlineItemsModel items = Shipment();

            new FedexLabelRestAPIService().GenerateLabelRest(items, "token", ref log, ref error);

            Assert.Equal(string.Empty, error);
            AssertShipped(items);
            // Over REST, each package is its own master shipment. Log keys are zero-based indexes.
            Assert.All(items.PackageDetails, package => Assert.Equal(package.TrackingNumber, package.MasterTrackingId));
            Assert.Equal(new[] { "REST-Request-0", "REST-Response-0", "REST-Request-1", "REST-Response-1" }, log.Keys);
        }

        [Fact]
        public void GetRatesReturnsTheChargeThatShippingGaveTheLastPackage()
        {
            FedexOnlineItemsModel shipped = Shipment();
            new FedexOnlineService().GenerateLabel(shipped, ref log, ref error);

            // A second shipment with the same contents is rated after shipping. The returned value
            // equals the second package's charge and differs from the first package's charge, so
            // it is the last package's charge rather than a sum.
            decimal charge = new FedexOnlineRateService().GetRates(Shipment(), ref log, ref error);

            Assert.Equal(shipped.PackageDetails[1].ShippingCharge, charge);
            Assert.NotEqual(shipped.PackageDetails[0].ShippingCharge, charge);
            Assert.Equal(new[] { "Rate-Request-Pack1", "Rate-Response-Pack1", "Rate-Request-Pack2", "Rate-Response-Pack2" }, log.Keys);
        }

        [Fact]
        public void VoidShipmentVoidsAShippedNumberOnce()
        {
            FedexOnlineItemsModel items = Shipment();
            FedexOnlineService service = new FedexOnlineService();
            service.GenerateLabel(items, ref log, ref error);
            string trackingNumber = items.PackageDetails[0].TrackingNumber;

            Assert.True(service.VoidShipment(items, trackingNumber, ref error, ref log));
            Assert.Equal(string.Empty, error);
            // The log holds only the void pair even though GenerateLabel filled it just before, so
            // each call leaves only its own entries.
            Assert.Equal(new[] { "VoidShipment-Request", "VoidShipment-Response" }, log.Keys);

            // Voiding the same number again fails with an "ERROR:" message that names the number.
            Assert.False(service.VoidShipment(items, trackingNumber, ref error, ref log));
            Assert.StartsWith("ERROR:", error);
            Assert.Contains(trackingNumber, error);

            items = Shipment();
            items.ServiceType = "PRIORITY_OVERNIGHT";
            service.GenerateLabel(items, ref log, ref error);

            // A shipment with a different service type can also be voided.
            Assert.True(service.VoidShipment(items, items.PackageDetails[0].TrackingNumber, ref error, ref log));
        }

        [Fact]
        public void CloseTheDaySavesTheManifestOfTheShippedPackagesThenHasNothingLeft()
        {
            FedexOnlineItemsModel items = Shipment("700000003");
            FedexOnlineService service = new FedexOnlineService();
            service.GenerateLabel(items, ref log, ref error);

            FedexOnlineItemsModel closed = service.CloseTheDay(items, ref error, ref log);

            Assert.True(closed.CloserAvailable);
            Assert.EndsWith(".txt", closed.CloserFormPath);
            string manifest = File.ReadAllText(closed.CloserFormPath);
            Assert.All(items.PackageDetails, package => Assert.Contains(package.TrackingNumber, manifest));
            Assert.Equal(new[] { "GroundClose-Request", "GroundClose-Response" }, log.Keys);

            // The first close used up the open shipments, so a second close reports that none are
            // left and sets CloserAvailable to false.
            FedexOnlineItemsModel again = service.CloseTheDay(items, ref error, ref log);

            Assert.False(again.CloserAvailable);
            Assert.Contains("No open FEDEX_GROUND shipments", error);
        }

        [Fact]
        public void AnErrorReplyFailsShippingAndRatingWithItsSeverityAndMessage()
        {
            FedexOnlineItemsModel items = Shipment();
            // Only the first package has zero weight. The error names it as package 1, its
            // tracking number stays null, and the second package still ships.
            items.PackageDetails[0].WeightLb = 0;

            new FedexOnlineService().GenerateLabel(items, ref log, ref error);

            Assert.Equal(ShipStatus.Failed, items.ShipStatus);
            Assert.Equal("ERROR : Package 1 weight must be greater than 0.", error);
            Assert.Null(items.PackageDetails[0].TrackingNumber);
            Assert.NotNull(items.PackageDetails[1].TrackingNumber);

            items = Shipment();
            items.PackageDetails[1].WeightLb = 0;
            error = string.Empty;

            // Here only the second package has zero weight, yet the message still reads "Package
            // 1". The returned charge stays above zero.
            decimal charge = new FedexOnlineRateService().GetRates(items, ref log, ref error);

            Assert.Equal(ShipStatus.Failed, items.ShipStatus);
            Assert.Equal("ERROR : Package 1 weight must be greater than 0.", error);
            Assert.True(charge > 0);
        }

        [Fact]
        public void RestWithoutATokenFailsWithTheResponseBodyAndStillLogsBoth()
        {
            FedexOnlineItemsModel items = Shipment();

            new FedexLabelRestAPIService().GenerateLabelRest(items, null, ref log, ref error);

            Assert.Equal(ShipStatus.Failed, items.ShipStatus);
            Assert.Contains("NOT.AUTHORIZED.ERROR", error);
            // With no token, the error is exactly the logged response body. No keys beyond index 0
            // exist, so the call stops after the first package fails.
            Assert.Equal(log["REST-Response-0"], error);
            Assert.Equal(new[] { "REST-Request-0", "REST-Response-0" }, log.Keys);
            Assert.Null(items.PackageDetails[0].TrackingNumber);
        }

        [Fact]
        public void ANullCredentialKeyReturnsTheExceptionMessageAndLogsNothing()
        {
            FedexOnlineItemsModel items = Shipment();
            items.AccountDetails.UserCredentialKey = null;
            // An entry is added before the call, and the log is empty afterwards. So this call
            // clears the dictionary and writes nothing before the null key fails it.
            log.Add("earlier", "entry");

            new FedexOnlineService().GenerateLabel(items, ref log, ref error);

            Assert.StartsWith("Object reference not set to an instance of an object", error);
            Assert.Empty(log);
        }

        [Fact]
        public void TheWireCarriesRoundedDimensionsDeclaredValuesOnlyWhenSetAndNoBlanksOverRest()
        {
            new FedexOnlineService().GenerateLabel(Shipment(), ref log, ref error);
            string soapFirst = log["Ship-Request-Pack1"], soapSecond = log["Ship-Request-Pack2"];
            new FedexLabelRestAPIService().GenerateLabelRest(Shipment(), "token", ref log, ref error);
            // Each call leaves only its own log entries, so the XML request bodies must be read
            // before the REST call runs.
            string restFirst = log["REST-Request-0"], restSecond = log["REST-Request-1"];

            // A 10.5 length is sent as 10 in XML and as 10.0 in JSON.
            Assert.Contains("<Length>10</Length>", soapFirst);
            Assert.Contains("\"length\":10.0,", restFirst);
            // Insured value is sent only for the package whose SetDeclaredValue is true.
            Assert.DoesNotContain("InsuredValue", soapFirst);
            Assert.Contains("<InsuredValue><Currency>USD</Currency><Amount>250</Amount></InsuredValue>", soapSecond);
            Assert.DoesNotContain("insuredValue", restFirst);
            Assert.Contains("\"insuredValue\":{\"currency\":\"USD\",\"amount\":250.0}", restSecond);
            // The blank second address line is left out of streetLines, while the third line is
            // kept.
            Assert.Contains("\"streetLines\":[\"1450 Market St\",\"Dock 4\"]", restFirst);
            // The INVOICE_NUMBER reference appears only for the package that has an invoice
            // number.
            Assert.DoesNotContain("INVOICE_NUMBER", restFirst);
            Assert.Contains("INVOICE_NUMBER", restSecond);
        }
    }
}
