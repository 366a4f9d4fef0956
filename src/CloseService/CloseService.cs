/*
 * SOAP client for a single ground-close operation. A caller builds a GroundCloseRequest with
 * credentials, client ids, a VersionId and an optional cutoff time, and groundClose sends it and
 * maps the GroundCloseReply back. Every type carries the namespace Ns, so each element is written
 * and read in that namespace only.
 */
using System;
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace FedexOnlineServiceHelper.CloseService
{
    /// <summary>
    /// SOAP client of the carrier's close service (document/literal, bare), holding only the
    /// operation and types that FedexOnlineService.CloseTheDay uses.
    /// </summary>
    [WebServiceBinding(Name = "CloseServiceSoapBinding", Namespace = Ns)]
    public class CloseService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Shared by the SOAP action, which is Ns plus /groundClose, and by the XmlType of every
        /// type here, so changing it changes both at once.
        /// </summary>
        public const string Ns = "http://fedex.com/ws/close/v5";

        /// <summary>
        /// The default URL comes from the appSettings key FedexCloseServiceUrl, else the carrier's
        /// test host.
        /// </summary>
        public CloseService()
        {
            // The fallback applies only when the key is absent; a key set to an empty value is
            // used as it is.
            Url = ConfigurationManager.AppSettings["FedexCloseServiceUrl"] ?? "https://wsbeta.fedex.com:443/web-services/close";
        }

        /// <summary>
        /// With the bare style the request object itself becomes the body element
        /// GroundCloseRequest; Invoke returns the decoded reply parts, and [0] is the
        /// GroundCloseReply.
        /// </summary>
        [SoapDocumentMethod(Ns + "/groundClose", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("GroundCloseReply", Namespace = Ns)]
        public GroundCloseReply groundClose([XmlElement("GroundCloseRequest", Namespace = Ns)] GroundCloseRequest GroundCloseRequest)
        {
            return (GroundCloseReply)Invoke("groundClose", new object[] { GroundCloseRequest })[0];
        }
    }

    [XmlType(Namespace = CloseService.Ns)]
    [XmlRoot(Namespace = CloseService.Ns)]
    public class GroundCloseRequest
    {
        public WebAuthenticationDetail WebAuthenticationDetail { get; set; }
        public ClientDetail ClientDetail { get; set; }
        public VersionId Version { get; set; }
        public DateTime TimeUpToWhichShipmentsAreToBeClosed { get; set; }
        /// <summary>
        /// XmlSerializer writes the cutoff time only when this flag is true, so setting the time
        /// alone sends no cutoff at all.
        /// </summary>
        [XmlIgnore]
        public bool TimeUpToWhichShipmentsAreToBeClosedSpecified { get; set; }
    }

    [XmlType(Namespace = CloseService.Ns)]
    public class WebAuthenticationDetail
    {
        public WebAuthenticationCredential UserCredential { get; set; }
    }

    [XmlType(Namespace = CloseService.Ns)]
    public class WebAuthenticationCredential
    {
        public string Key { get; set; }
        public string Password { get; set; }
    }

    [XmlType(Namespace = CloseService.Ns)]
    public class ClientDetail
    {
        public string AccountNumber { get; set; }
        public string MeterNumber { get; set; }
    }

    /// <summary>
    /// The service id and version numbers of this client, set by the constructor.
    /// </summary>
    [XmlType(Namespace = CloseService.Ns)]
    public class VersionId
    {
        /// <summary>
        /// Because the constructor fills all four fields, a plain new VersionId() is enough for a
        /// request.
        /// </summary>
        public VersionId()
        {
            ServiceId = "clos";
            Major = 5;
            Intermediate = 0;
            Minor = 0;
        }

        public string ServiceId { get; set; }
        public int Major { get; set; }
        public int Intermediate { get; set; }
        public int Minor { get; set; }
    }

    [XmlType(Namespace = CloseService.Ns)]
    public class Notification
    {
        public string Message { get; set; }
    }

    [XmlType(Namespace = CloseService.Ns)]
    [XmlRoot(Namespace = CloseService.Ns)]
    public class GroundCloseReply
    {
        /// <summary>
        /// A severity text that is not one of the three enum members makes reading the reply throw.
        /// </summary>
        public NotificationSeverityType HighestSeverity { get; set; }
        /// <summary>
        /// With no wrapper element, each notification is its own Notifications element, and all of
        /// them gather into this array in document order.
        /// </summary>
        [XmlElement]
        public Notification[] Notifications { get; set; }
        public ManifestFile Manifest { get; set; }
    }

    [XmlType(Namespace = CloseService.Ns)]
    public class ManifestFile
    {
        public string FileName { get; set; }
        /// <summary>
        /// XmlSerializer reads this byte array from base64 text.
        /// </summary>
        public byte[] File { get; set; }
    }

    [XmlType(Namespace = CloseService.Ns)]
    public enum NotificationSeverityType { ERROR, SUCCESS, WARNING }
}
