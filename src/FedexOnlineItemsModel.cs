/*
 * Holds one order's shipping data for the FedEx helpers: sender and recipient details, account
 * data and a list of packages, each sent as its own request. The label and rate calls read these
 * fields and write results back, ShipStatus on the order and tracking, label and charge values on
 * each package.
 */
using System.Collections.Generic;

namespace FedexOnlineServiceHelper
{
    public class FedexOnlineItemsModel
    {
        /// <summary>
        /// Sent as packagingType by the REST label call; the SOAP rate call uses its own fixed
        /// packaging value.
        /// </summary>
        public string PackageType { get; set; } = "YOUR_PACKAGING";
        public string Id { get; set; }
        /// <summary>
        /// Sent as the RMA_ASSOCIATION customer reference on every package.
        /// </summary>
        public string Name { get; set; }
        public string ToFullName { get; set; }
        public string ToFirstName { get; set; }
        public string ToLastName { get; set; }
        public string ToCompany { get; set; }
        public string ToPhoneNumber { get; set; }
        public string ToAddress1 { get; set; }
        public string ToAddress2 { get; set; }
        public string ToAddress3 { get; set; }
        public string ToCity { get; set; }
        public string ToState { get; set; }
        public string ToCountry { get; set; }
        public string ToPostalcode { get; set; }
        public string ToEmailAddress { get; set; }

        public string From_Address1 { get; set; }
        public string From_Address2 { get; set; }
        public string From_Address3 { get; set; }
        public string From_FirstName { get; set; }
        public string From_LastName { get; set; }
        public string From_City { get; set; }
        public string From_Companyname { get; set; }
        public string From_Country { get; set; }
        public string From_Email { get; set; }
        public string From_Fullname { get; set; }
        public string From_Phone { get; set; }
        public string From_Postalcode { get; set; }
        public string From_State { get; set; }
        
        /// <summary>
        /// Used as CustomerTransactionId by the rate call and as the start of each label file name,
        /// ahead of the tracking number.
        /// </summary>
        public string OrderRef { get; set; }
        /// <summary>
        /// Written by the ship and rate calls: Failed once a package fails, otherwise Success.
        /// </summary>
        public ShipStatus ShipStatus { get; set; }
        
        public bool CloserAvailable { get; set; }
        public string CloserFormPath { get; set; }

        /// <summary>
        /// Initialized so that an order with no packages gives zero loop iterations instead of a
        /// null reference.
        /// </summary>
        public List<PackageDetails> PackageDetails { get; set; } = new List<PackageDetails>();
        /// <summary>
        /// AccountNumber is used by both calls; the credential key and password, meter number and
        /// integrator id are used only by the rate call.
        /// </summary>
        public FedExAccount AccountDetails { get; set; } = new FedExAccount();

        /// <summary>
        /// Sent as the rate request's total weight, independent of the per-package WeightLb values.
        /// </summary>
        public decimal ShipBillWeight { get; set; } = 0.0M;
        /// <summary>
        /// Used by the REST label call only; the rate call always asks for FEDEX_GROUND.
        /// </summary>
        public string ServiceType { get; set; } = "FEDEX_GROUND";
        public string RequestedSpecialService { get; set; } = "RETURN_SHIPMENT";
        public AppMode AppMode { get; set; } = AppMode.DEVELOPEMENT;

   }

    public class FedExAccount
    {
        public string MeterNumber { get; set; }
        public string AccountNumber { get; set; }
        public string IntegratorID { get; set; }
        public string ClientProductID { get; set; }
        public string ClientProductVersion { get; set; }
        public string UserCredentialKey { get; set; }
        public string UserCredentialPassword { get; set; }
        public string ParentCredentialkey { get; set; }
        public string ParentCredentialPassword { get; set; }
        
    }
    public class PackageDetails
    {
        public string OrderId { get; set; }
        public string InvoiceNumber { get; set; }
        public string ReferenceNumber { get; set; }
        public string PackageType { get; set; }
        
        /// <summary>
        /// Filled in by the label call from the response. MasterTrackingId gets the same value, and
        /// TrackingIdType is set to "FEDEX".
        /// </summary>
        public string TrackingNumber { get; set; }
        public string OriginLocationNumber { get; set; }
        public string DestinationLocationNumber { get; set; }
        
        public string DeliveryDate { get; set; }
        public string DeliveryDay { get; set; }
        public string TransitTime { get; set; }
        public decimal UnitPrice { get; set; } = 0.0M;
        public bool IsInternational { get; set; } = false;
       
        /// <summary>
        /// Gates DeclaredValue: the amount is sent as a USD insured value only when this is true.
        /// </summary>
        public bool SetDeclaredValue { get; set; } = false;
        public decimal DeclaredValue { get; set; } = 0.0M;
        /// <summary>
        /// Height, Length and Width are rounded to whole inches before sending; WeightLb is sent as
        /// is.
        /// </summary>
        public decimal Height { get; set; } = 0.0M;
        public decimal Length { get; set; } = 0.0M;
        public decimal Width { get; set; } = 0.0M;
        public decimal WeightLb { get; set; } = 0.0M;
        
        public decimal ShippingCharge { get; set; }
        
        public string ShippinglabelPath { get; set; }
        public string ShippinglabelFormat { get; set; }
        public string TrackingIdType { get; set; }

        public string MasterTrackingIdType { get; set; }
        public string MasterTrackingId { get; set; }
        public string MasterTrackingFormID { get; set; }
    }
}
