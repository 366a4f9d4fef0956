/*
 * SOAP client for the rate operation. A RateRequest holds credentials, client ids, a transaction
 * id, a VersionId and a RequestedShipment; getRates sends it and maps back a RateReply whose
 * RateReplyDetails carry the net charge per service. All types carry the namespace Ns.
 * XmlSerializer writes value-type members such as enums, decimals and DateTime on every request
 * unless they have a paired Specified flag that is false, while null references and null arrays
 * are left out.
 */
using System;
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace FedexOnlineServiceHelper.RateService
{
    /// <summary>
    /// SOAP client of the carrier's rate service (document/literal, bare), holding only the
    /// operation and types that FedexOnlineRateService uses.
    /// </summary>
    [WebServiceBinding(Name = "RateServiceSoapBinding", Namespace = Ns)]
    public class RateService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Used for the SOAP action, Ns plus /getRates, and for every XmlType here, so request and
        /// reply elements must be in exactly this namespace.
        /// </summary>
        public const string Ns = "http://fedex.com/ws/rate/v28";

        /// <summary>
        /// The default URL comes from the appSettings key FedexRateServiceUrl, else the carrier's
        /// test host.
        /// </summary>
        public RateService()
        {
            Url = ConfigurationManager.AppSettings["FedexRateServiceUrl"] ?? "https://wsbeta.fedex.com:443/web-services/rate";
        }

        [SoapDocumentMethod(Ns + "/getRates", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("RateReply", Namespace = Ns)]
        public RateReply getRates([XmlElement("RateRequest", Namespace = Ns)] RateRequest RateRequest)
        {
            // Invoke returns the reply parts in an array; with the bare style the single part is
            // the RateReply element, taken as [0].
            return (RateReply)Invoke("getRates", new object[] { RateRequest })[0];
        }
    }

    [XmlType(Namespace = RateService.Ns)]
    [XmlRoot(Namespace = RateService.Ns)]
    public class RateRequest
    {
        public WebAuthenticationDetail WebAuthenticationDetail { get; set; }
        public ClientDetail ClientDetail { get; set; }
        public TransactionDetail TransactionDetail { get; set; }
        /// <summary>
        /// A null Version is left out of the request; new VersionId() supplies the values this
        /// client sends.
        /// </summary>
        public VersionId Version { get; set; }
        public RequestedShipment RequestedShipment { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class WebAuthenticationDetail
    {
        public WebAuthenticationCredential UserCredential { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class WebAuthenticationCredential
    {
        public string Key { get; set; }
        public string Password { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class ClientDetail
    {
        public string AccountNumber { get; set; }
        public string MeterNumber { get; set; }
        public string IntegratorId { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class TransactionDetail
    {
        public string CustomerTransactionId { get; set; }
    }

    /// <summary>
    /// The service id and version numbers of this client, set by the constructor.
    /// </summary>
    [XmlType(Namespace = RateService.Ns)]
    public class VersionId
    {
        public VersionId()
        {
            ServiceId = "crs";
            Major = 28;
            Intermediate = 0;
            Minor = 0;
        }

        public string ServiceId { get; set; }
        public int Major { get; set; }
        public int Intermediate { get; set; }
        public int Minor { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class RequestedShipment
    {
        /// <summary>
        /// ShipTimestamp has no Specified flag, so it is always written; left unset it goes out as
        /// DateTime.MinValue.
        /// </summary>
        public DateTime ShipTimestamp { get; set; }
        /// <summary>
        /// These single-member enums are always written too, so an unset property still sends its
        /// only member, for example REGULAR_PICKUP.
        /// </summary>
        public DropoffType DropoffType { get; set; }
        public ServiceType ServiceType { get; set; }
        public PackagingType PackagingType { get; set; }
        /// <summary>
        /// Weight pairs each field with a Specified flag: with UnitsSpecified true and
        /// ValueSpecified false, a weight of 5 LB is written as just Units LB and the 5 is dropped.
        /// </summary>
        public Weight TotalWeight { get; set; }
        public Party Shipper { get; set; }
        public Party Recipient { get; set; }
        public Payment ShippingChargesPayment { get; set; }
        public ShipmentSpecialServicesRequested SpecialServicesRequested { get; set; }
        public LabelSpecification LabelSpecification { get; set; }
        /// <summary>
        /// XmlElement on an array writes each item as its own RateRequestTypes element with no
        /// wrapper; a null or empty array writes none.
        /// </summary>
        [XmlElement]
        public RateRequestType[] RateRequestTypes { get; set; }
        /// <summary>
        /// PackageCount is text, so whatever string is set is sent without any check that it is a
        /// number.
        /// </summary>
        public string PackageCount { get; set; }
        [XmlElement]
        public RequestedPackageLineItem[] RequestedPackageLineItems { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class Weight
    {
        public WeightUnits Units { get; set; }
        [XmlIgnore]
        public bool UnitsSpecified { get; set; }
        public decimal Value { get; set; }
        [XmlIgnore]
        public bool ValueSpecified { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class Party
    {
        public string AccountNumber { get; set; }
        public Contact Contact { get; set; }
        public Address Address { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class Contact
    {
        public string PersonName { get; set; }
        public string CompanyName { get; set; }
        public string PhoneNumber { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class Address
    {
        /// <summary>
        /// Each street line becomes its own StreetLines element, in array order.
        /// </summary>
        [XmlElement]
        public string[] StreetLines { get; set; }
        public string City { get; set; }
        public string StateOrProvinceCode { get; set; }
        public string PostalCode { get; set; }
        public string CountryCode { get; set; }
        /// <summary>
        /// Residential goes out only when ResidentialSpecified is true; otherwise the element is
        /// absent rather than false.
        /// </summary>
        public bool Residential { get; set; }
        [XmlIgnore]
        public bool ResidentialSpecified { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class Payment
    {
        public PaymentType PaymentType { get; set; }
        public Payor Payor { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class Payor
    {
        public Party ResponsibleParty { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class ShipmentSpecialServicesRequested
    {
        /// <summary>
        /// Typed as the enum, so only RETURN_SHIPMENT can be requested here, unlike the ship
        /// client, whose list is free text.
        /// </summary>
        [XmlElement]
        public ShipmentSpecialServiceType[] SpecialServiceTypes { get; set; }
        public ReturnShipmentDetail ReturnShipmentDetail { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class ReturnShipmentDetail
    {
        /// <summary>
        /// Unless ReturnTypeSpecified is true, the detail is sent empty even when ReturnType has
        /// been set.
        /// </summary>
        public ReturnType ReturnType { get; set; }
        [XmlIgnore]
        public bool ReturnTypeSpecified { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class LabelSpecification
    {
        /// <summary>
        /// LabelFormatType has no flag and is always written; image type and stock type follow
        /// their Specified flags.
        /// </summary>
        public LabelFormatType LabelFormatType { get; set; }
        public ShippingDocumentImageType ImageType { get; set; }
        [XmlIgnore]
        public bool ImageTypeSpecified { get; set; }
        public LabelStockType LabelStockType { get; set; }
        [XmlIgnore]
        public bool LabelStockTypeSpecified { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class RequestedPackageLineItem
    {
        /// <summary>
        /// Sequence number and group package count are strings and are sent as given.
        /// </summary>
        public string SequenceNumber { get; set; }
        public string GroupPackageCount { get; set; }
        public Money InsuredValue { get; set; }
        public Weight Weight { get; set; }
        public Dimensions Dimensions { get; set; }
        [XmlElement]
        public CustomerReference[] CustomerReferences { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class Money
    {
        public string Currency { get; set; }
        /// <summary>
        /// Amount is a decimal and is always written, 0 when unset, while a null Currency is left
        /// out.
        /// </summary>
        public decimal Amount { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class Dimensions
    {
        /// <summary>
        /// Dimensions are strings, so any text set here is sent as it is; only Units has a
        /// Specified flag.
        /// </summary>
        public string Length { get; set; }
        public string Width { get; set; }
        public string Height { get; set; }
        public LinearUnits Units { get; set; }
        [XmlIgnore]
        public bool UnitsSpecified { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class CustomerReference
    {
        public CustomerReferenceType CustomerReferenceType { get; set; }
        public string Value { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class Notification
    {
        public string Message { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    [XmlRoot(Namespace = RateService.Ns)]
    public class RateReply
    {
        /// <summary>
        /// Reply enums are read strictly: a severity text that is not a member of the enum makes
        /// the whole reply fail to deserialize.
        /// </summary>
        public NotificationSeverityType HighestSeverity { get; set; }
        /// <summary>
        /// Repeated Notifications elements at this level gather into the array in document order.
        /// </summary>
        [XmlElement]
        public Notification[] Notifications { get; set; }
        /// <summary>
        /// Each RateReplyDetails element becomes one entry, one per service priced.
        /// </summary>
        [XmlElement]
        public RateReplyDetail[] RateReplyDetails { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class RateReplyDetail
    {
        /// <summary>
        /// ServiceType here is the single-member enum, so a reply detail can be read only when its
        /// service is FEDEX_GROUND.
        /// </summary>
        public ServiceType ServiceType { get; set; }
        [XmlElement]
        public RatedShipmentDetail[] RatedShipmentDetails { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class RatedShipmentDetail
    {
        /// <summary>
        /// Each rated detail wraps one ShipmentRateDetail whose TotalNetFedExCharge holds the
        /// currency and amount.
        /// </summary>
        public ShipmentRateDetail ShipmentRateDetail { get; set; }
    }

    [XmlType(Namespace = RateService.Ns)]
    public class ShipmentRateDetail
    {
        public Money TotalNetFedExCharge { get; set; }
    }

    /// <summary>
    /// Every enum here is written and read by member name, so renaming a member changes the XML
    /// text.
    /// </summary>
    [XmlType(Namespace = RateService.Ns)]
    public enum DropoffType { REGULAR_PICKUP }

    [XmlType(Namespace = RateService.Ns)]
    public enum ServiceType { FEDEX_GROUND }

    [XmlType(Namespace = RateService.Ns)]
    public enum PackagingType { YOUR_PACKAGING }

    [XmlType(Namespace = RateService.Ns)]
    public enum WeightUnits { LB }

    [XmlType(Namespace = RateService.Ns)]
    public enum LinearUnits { IN }

    [XmlType(Namespace = RateService.Ns)]
    public enum PaymentType { SENDER }

    [XmlType(Namespace = RateService.Ns)]
    public enum ShipmentSpecialServiceType { RETURN_SHIPMENT }

    /// <summary>
    /// Two return types are allowed; an unset ReturnType is FEDEX_TAG, the first member.
    /// </summary>
    [XmlType(Namespace = RateService.Ns)]
    public enum ReturnType { FEDEX_TAG, PRINT_RETURN_LABEL }

    [XmlType(Namespace = RateService.Ns)]
    public enum LabelFormatType { COMMON2D }

    [XmlType(Namespace = RateService.Ns)]
    public enum ShippingDocumentImageType { PDF }

    [XmlType(Namespace = RateService.Ns)]
    public enum LabelStockType { PAPER_4X6 }

    [XmlType(Namespace = RateService.Ns)]
    public enum RateRequestType { PREFERRED }

    [XmlType(Namespace = RateService.Ns)]
    public enum CustomerReferenceType { CUSTOMER_REFERENCE, DEPARTMENT_NUMBER, INVOICE_NUMBER, RMA_ASSOCIATION }

    [XmlType(Namespace = RateService.Ns)]
    public enum NotificationSeverityType { ERROR, SUCCESS, WARNING }
}
