/*
 * SOAP client for two ship operations. processShipment sends a ProcessShipmentRequest built around
 * a RequestedShipment and returns a ProcessShipmentReply with tracking ids, operational detail,
 * rating and label images per package. deleteShipment sends a DeleteShipmentRequest for one
 * TrackingId and returns a plain ShipmentReply. All types carry the namespace Ns. Several types
 * mirror the rate client's but differ in what they put into the XML: service type, packaging type
 * and special service types are plain strings here, and whenever a Weight or Dimensions object is
 * present, Weight writes both its units and its value and Dimensions writes its units.
 */
using System;
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace FedexOnlineServiceHelper.ShipService
{
    /// <summary>
    /// SOAP client of the carrier's ship service (document/literal, bare), holding only the
    /// operations and types that FedexOnlineService uses.
    /// </summary>
    [WebServiceBinding(Name = "ShipServiceSoapBinding", Namespace = Ns)]
    public class ShipService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Both SOAP actions are built as Ns plus the operation name, and every XmlType here uses
        /// it as well.
        /// </summary>
        public const string Ns = "http://fedex.com/ws/ship/v26";

        /// <summary>
        /// The default URL comes from the appSettings key FedexShipServiceUrl, else the carrier's
        /// test host.
        /// </summary>
        public ShipService()
        {
            Url = ConfigurationManager.AppSettings["FedexShipServiceUrl"] ?? "https://wsbeta.fedex.com:443/web-services/ship";
        }

        [SoapDocumentMethod(Ns + "/processShipment", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("ProcessShipmentReply", Namespace = Ns)]
        public ProcessShipmentReply processShipment([XmlElement("ProcessShipmentRequest", Namespace = Ns)] ProcessShipmentRequest ProcessShipmentRequest)
        {
            // Invoke returns the reply parts; with the bare style there is one, the
            // ProcessShipmentReply.
            return (ProcessShipmentReply)Invoke("processShipment", new object[] { ProcessShipmentRequest })[0];
        }

        [SoapDocumentMethod(Ns + "/deleteShipment", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("ShipmentReply", Namespace = Ns)]
        public ShipmentReply deleteShipment([XmlElement("DeleteShipmentRequest", Namespace = Ns)] DeleteShipmentRequest DeleteShipmentRequest)
        {
            return (ShipmentReply)Invoke("deleteShipment", new object[] { DeleteShipmentRequest })[0];
        }
    }

    [XmlType(Namespace = ShipService.Ns)]
    [XmlRoot(Namespace = ShipService.Ns)]
    public class ProcessShipmentRequest
    {
        public WebAuthenticationDetail WebAuthenticationDetail { get; set; }
        public ClientDetail ClientDetail { get; set; }
        public TransactionDetail TransactionDetail { get; set; }
        public VersionId Version { get; set; }
        public RequestedShipment RequestedShipment { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    [XmlRoot(Namespace = ShipService.Ns)]
    public class DeleteShipmentRequest
    {
        public WebAuthenticationDetail WebAuthenticationDetail { get; set; }
        public ClientDetail ClientDetail { get; set; }
        public VersionId Version { get; set; }
        /// <summary>
        /// A delete carries no RequestedShipment: it names one TrackingId, and DeletionControl is
        /// always written and can only be DELETE_ALL_PACKAGES.
        /// </summary>
        public TrackingId TrackingId { get; set; }
        public DeletionControlType DeletionControl { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class WebAuthenticationDetail
    {
        public WebAuthenticationCredential UserCredential { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class WebAuthenticationCredential
    {
        public string Key { get; set; }
        public string Password { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class ClientDetail
    {
        public string AccountNumber { get; set; }
        public string MeterNumber { get; set; }
        public string IntegratorId { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class TransactionDetail
    {
        public string CustomerTransactionId { get; set; }
    }

    /// <summary>
    /// The service id and version numbers of this client, set by the constructor.
    /// </summary>
    [XmlType(Namespace = ShipService.Ns)]
    public class VersionId
    {
        public VersionId()
        {
            // Set here rather than by callers, so every request of this client carries the same
            // service id and version.
            ServiceId = "ship";
            Major = 26;
            Intermediate = 0;
            Minor = 0;
        }

        public string ServiceId { get; set; }
        public int Major { get; set; }
        public int Intermediate { get; set; }
        public int Minor { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class RequestedShipment
    {
        /// <summary>
        /// Always written; an unset timestamp goes out as DateTime.MinValue.
        /// </summary>
        public DateTime ShipTimestamp { get; set; }
        public DropoffType DropoffType { get; set; }
        /// <summary>
        /// ServiceType and PackagingType are free strings here, unlike the rate client's enums, so
        /// a misspelled value is sent without any check on this side.
        /// </summary>
        public string ServiceType { get; set; }
        public string PackagingType { get; set; }
        public Weight TotalWeight { get; set; }
        public Party Shipper { get; set; }
        public Party Recipient { get; set; }
        public Payment ShippingChargesPayment { get; set; }
        public ShipmentSpecialServicesRequested SpecialServicesRequested { get; set; }
        public LabelSpecification LabelSpecification { get; set; }
        [XmlElement]
        public RateRequestType[] RateRequestTypes { get; set; }
        /// <summary>
        /// A null MasterTrackingId is left out; when set, its TrackingIdType is written only if
        /// TrackingIdTypeSpecified is true.
        /// </summary>
        public TrackingId MasterTrackingId { get; set; }
        public string PackageCount { get; set; }
        [XmlElement]
        public RequestedPackageLineItem[] RequestedPackageLineItems { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class Weight
    {
        /// <summary>
        /// No Specified flags: Units and Value are both always written, so an unset weight sends LB
        /// and 0.
        /// </summary>
        public WeightUnits Units { get; set; }
        public decimal Value { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class Party
    {
        public string AccountNumber { get; set; }
        public Contact Contact { get; set; }
        public Address Address { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class Contact
    {
        public string PersonName { get; set; }
        public string CompanyName { get; set; }
        public string PhoneNumber { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class Address
    {
        [XmlElement]
        public string[] StreetLines { get; set; }
        public string City { get; set; }
        public string StateOrProvinceCode { get; set; }
        public string PostalCode { get; set; }
        public string CountryCode { get; set; }
        /// <summary>
        /// Residential follows ResidentialSpecified as in the rate client; false there leaves the
        /// element out.
        /// </summary>
        public bool Residential { get; set; }
        [XmlIgnore]
        public bool ResidentialSpecified { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class Payment
    {
        public PaymentType PaymentType { get; set; }
        public Payor Payor { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class Payor
    {
        public Party ResponsibleParty { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class ShipmentSpecialServicesRequested
    {
        /// <summary>
        /// Free strings, written as one SpecialServiceTypes element per item in array order.
        /// </summary>
        [XmlElement]
        public string[] SpecialServiceTypes { get; set; }
        public ReturnShipmentDetail ReturnShipmentDetail { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class ReturnShipmentDetail
    {
        /// <summary>
        /// With no flag, a ReturnShipmentDetail always sends a ReturnType, FEDEX_TAG if it was
        /// never set.
        /// </summary>
        public ReturnType ReturnType { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class LabelSpecification
    {
        public LabelFormatType LabelFormatType { get; set; }
        public ShippingDocumentImageType ImageType { get; set; }
        [XmlIgnore]
        public bool ImageTypeSpecified { get; set; }
        public LabelStockType LabelStockType { get; set; }
        [XmlIgnore]
        public bool LabelStockTypeSpecified { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class RequestedPackageLineItem
    {
        /// <summary>
        /// Unlike the rate client's line item, there is no GroupPackageCount here.
        /// </summary>
        public string SequenceNumber { get; set; }
        public Money InsuredValue { get; set; }
        public Weight Weight { get; set; }
        public Dimensions Dimensions { get; set; }
        [XmlElement]
        public CustomerReference[] CustomerReferences { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class Money
    {
        public string Currency { get; set; }
        public decimal Amount { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class Dimensions
    {
        public string Length { get; set; }
        public string Width { get; set; }
        public string Height { get; set; }
        /// <summary>
        /// Units has no flag, so every Dimensions object sends IN even when its lengths are null
        /// and left out.
        /// </summary>
        public LinearUnits Units { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class CustomerReference
    {
        public CustomerReferenceType CustomerReferenceType { get; set; }
        public string Value { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class TrackingId
    {
        public TrackingIdType TrackingIdType { get; set; }
        /// <summary>
        /// TrackingIdType goes out only when this flag is true; when a reply is read, XmlSerializer
        /// sets the flag to true if the element was present.
        /// </summary>
        [XmlIgnore]
        public bool TrackingIdTypeSpecified { get; set; }
        public string FormId { get; set; }
        public string TrackingNumber { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class Notification
    {
        public string Message { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    [XmlRoot(Namespace = ShipService.Ns)]
    public class ShipmentReply
    {
        public NotificationSeverityType HighestSeverity { get; set; }
        [XmlElement]
        public Notification[] Notifications { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    [XmlRoot(Namespace = ShipService.Ns)]
    public class ProcessShipmentReply
    {
        /// <summary>
        /// HighestSeverity must be one of the three enum members, or reading the reply throws.
        /// </summary>
        public NotificationSeverityType HighestSeverity { get; set; }
        [XmlElement]
        public Notification[] Notifications { get; set; }
        /// <summary>
        /// Null when the reply has no CompletedShipmentDetail element, so code reading tracking
        /// numbers or labels must check it first.
        /// </summary>
        public CompletedShipmentDetail CompletedShipmentDetail { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class CompletedShipmentDetail
    {
        /// <summary>
        /// One master id for the whole shipment, beside one or more TrackingIds per package in
        /// CompletedPackageDetails.
        /// </summary>
        public TrackingId MasterTrackingId { get; set; }
        public ShipmentOperationalDetail OperationalDetail { get; set; }
        public ShipmentRating ShipmentRating { get; set; }
        [XmlElement]
        public CompletedPackageDetail[] CompletedPackageDetails { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class ShipmentOperationalDetail
    {
        public string OriginLocationNumber { get; set; }
        public string DestinationLocationNumber { get; set; }
        /// <summary>
        /// DataType date makes the serializer read and write only the yyyy-MM-dd part; a missing
        /// element leaves DeliveryDate at DateTime.MinValue.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime DeliveryDate { get; set; }
        /// <summary>
        /// DeliveryDay and TransitTime are enums read by name, so SUN to SAT and ONE_DAY to
        /// SEVEN_DAYS are the only values accepted; an absent element leaves the first member.
        /// </summary>
        public DayOfWeekType DeliveryDay { get; set; }
        public TransitTimeType TransitTime { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class ShipmentRating
    {
        /// <summary>
        /// Each rate detail's TotalNetCharge gives currency and amount, and the array follows
        /// element order.
        /// </summary>
        [XmlElement]
        public ShipmentRateDetail[] ShipmentRateDetails { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class ShipmentRateDetail
    {
        public Money TotalNetCharge { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class CompletedPackageDetail
    {
        /// <summary>
        /// A package can carry several TrackingIds elements, gathered here in order.
        /// </summary>
        [XmlElement]
        public TrackingId[] TrackingIds { get; set; }
        public ShippingDocument Label { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class ShippingDocument
    {
        public ShippingDocumentImageType ImageType { get; set; }
        /// <summary>
        /// Label bytes arrive in Parts, where each Image is base64 text decoded into a byte array;
        /// the array allows a document to span more than one part.
        /// </summary>
        [XmlElement]
        public ShippingDocumentPart[] Parts { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public class ShippingDocumentPart
    {
        public byte[] Image { get; set; }
    }

    [XmlType(Namespace = ShipService.Ns)]
    public enum DropoffType { REGULAR_PICKUP }

    [XmlType(Namespace = ShipService.Ns)]
    public enum WeightUnits { LB }

    [XmlType(Namespace = ShipService.Ns)]
    public enum LinearUnits { IN }

    [XmlType(Namespace = ShipService.Ns)]
    public enum PaymentType { SENDER }

    [XmlType(Namespace = ShipService.Ns)]
    public enum ReturnType { FEDEX_TAG, PRINT_RETURN_LABEL }

    [XmlType(Namespace = ShipService.Ns)]
    public enum LabelFormatType { COMMON2D }

    [XmlType(Namespace = ShipService.Ns)]
    public enum ShippingDocumentImageType { PDF }

    [XmlType(Namespace = ShipService.Ns)]
    public enum LabelStockType { PAPER_4X6 }

    [XmlType(Namespace = ShipService.Ns)]
    public enum RateRequestType { PREFERRED }

    [XmlType(Namespace = ShipService.Ns)]
    public enum CustomerReferenceType { CUSTOMER_REFERENCE, DEPARTMENT_NUMBER, INVOICE_NUMBER, RMA_ASSOCIATION }

    /// <summary>
    /// FEDEX and GROUND are the only tracking id types this client reads or writes.
    /// </summary>
    [XmlType(Namespace = ShipService.Ns)]
    public enum TrackingIdType { FEDEX, GROUND }

    [XmlType(Namespace = ShipService.Ns)]
    public enum DeletionControlType { DELETE_ALL_PACKAGES }

    [XmlType(Namespace = ShipService.Ns)]
    public enum NotificationSeverityType { ERROR, SUCCESS, WARNING }

    /// <summary>
    /// Written and read by member name, so reordering members changes only the default of an unset
    /// property.
    /// </summary>
    [XmlType(Namespace = ShipService.Ns)]
    public enum DayOfWeekType { SUN, MON, TUE, WED, THU, FRI, SAT }

    [XmlType(Namespace = ShipService.Ns)]
    public enum TransitTimeType { ONE_DAY, TWO_DAYS, THREE_DAYS, FOUR_DAYS, FIVE_DAYS, SIX_DAYS, SEVEN_DAYS }
}
