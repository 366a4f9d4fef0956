/*
 * Builds requests for the FedEx SOAP ship and close web services from an order model, sends them,
 * and writes the results back onto models the caller can read. GenerateLabel sends one ship call
 * per package and reuses a single request object between calls, so later packages carry the master
 * tracking id returned for an earlier one; it stores tracking numbers, charges, operational
 * details and label PDF files on each package. CloseTheDay closes ground shipments up to the end
 * of the current local day and saves any returned manifest to a file, and VoidShipment deletes a
 * whole shipment by tracking number. Each method first clears a caller-supplied dictionary, then
 * adds XML copies of its requests and replies made by XmlConversionFromClassOjects. Errors come
 * back through ref strings instead of exceptions.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using FedexOnlineServiceHelper.ShipService;
using FedexOnlineServiceHelper.CloseService;
using System.Xml;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace FedexOnlineServiceHelper
{
    /// <summary>
    /// Has no fields; each method creates its own service client and request objects, so calls
    /// share nothing beyond the arguments passed in.
    /// </summary>
    public class FedexOnlineService
    {
        /// <summary>
        /// Serializes any object with XmlSerializer and returns the loaded document's InnerXml. Any
        /// failure returns the empty string, including a null argument (GetType throws inside the
        /// try) or a type the serializer rejects. Callers treat empty as "nothing to log".
        /// </summary>
        public string XmlConversionFromClassOjects(object classObject)
        {
            string strSerialized = string.Empty;
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                // The serializer is built for the runtime type, not the declared object type, so
                // the members of the concrete request or reply class are written.
                var ser = new System.Xml.Serialization.XmlSerializer(classObject.GetType());
                using (MemoryStream strm = new MemoryStream())
                {
                    ser.Serialize(strm, classObject);
                    // Serialize leaves the stream positioned at its end, so without this rewind
                    // Load would read nothing and throw, and the method would return empty.
                    strm.Position = 0;
                    xmldoc.Load(strm);
                    strSerialized = xmldoc.InnerXml;
                }
            }
            catch 
            {
            }
            return strSerialized;
        }

        /// <summary>
        /// Sends one processShipment call per entry in PackageDetails, in list order, each carrying
        /// only that package. Results go into the matching package entry and the item's ShipStatus,
        /// and the dictionary gets keys such as "Ship-Request-Pack1" and "Ship-Response-Pack1",
        /// numbered from 1. An exception stops the remaining packages and puts its message in
        /// fedexErrorMessage, while packages already handled keep their results. fedexErrorMessage
        /// is not reset at the start, so it keeps the caller's value unless an error is set.
        /// </summary>
        public void GenerateLabel(FedexOnlineItemsModel fedexOnlineItems, ref Dictionary<string, string> fedExAPIXmlOutput, ref string fedexErrorMessage)
        {
            // Cleared first so keys from an earlier call can't collide. A duplicate Add would
            // throw, and the catch around it would silently drop that entry.
            fedExAPIXmlOutput.Clear();
            try
            {
                FedexOnlineServiceHelper.ShipService.ProcessShipmentRequest reqforLabel = new ShipService.ProcessShipmentRequest();
                reqforLabel.WebAuthenticationDetail = new ShipService.WebAuthenticationDetail();
                ShipService.ShipService serviceforLable = new FedexOnlineServiceHelper.ShipService.ShipService();
                // Key and password are trimmed here, while CloseTheDay and VoidShipment pass them
                // as given. A null key or password makes Trim throw, which lands in the outer
                // catch before any call is made.
                reqforLabel.WebAuthenticationDetail.UserCredential = new ShipService.WebAuthenticationCredential()
                {
                    Key = fedexOnlineItems.AccountDetails.UserCredentialKey.Trim(),
                    Password = fedexOnlineItems.AccountDetails.UserCredentialPassword.Trim()
                };

                reqforLabel.ClientDetail = new ShipService.ClientDetail()
                {
                    AccountNumber = fedexOnlineItems.AccountDetails.AccountNumber,
                    MeterNumber = fedexOnlineItems.AccountDetails.MeterNumber,
                    IntegratorId = fedexOnlineItems.AccountDetails.IntegratorID
                };

                reqforLabel.TransactionDetail = new ShipService.TransactionDetail()
                {
                    CustomerTransactionId = fedexOnlineItems.OrderRef
                };

                reqforLabel.Version = new ShipService.VersionId();
                reqforLabel.RequestedShipment = new ShipService.RequestedShipment();
                // The shipment timestamp is the local clock at the moment of the call, not a date
                // taken from the model.
                reqforLabel.RequestedShipment.ShipTimestamp = DateTime.Now;
                reqforLabel.RequestedShipment.PackagingType = fedexOnlineItems.PackageType;
                reqforLabel.RequestedShipment.DropoffType = FedexOnlineServiceHelper.ShipService.DropoffType.REGULAR_PICKUP;
                reqforLabel.RequestedShipment.ServiceType = fedexOnlineItems.ServiceType;

                // The total weight is set once from the item's combined weight and is the same in
                // every per-package request. Each package's own weight goes in its line item.
                reqforLabel.RequestedShipment.TotalWeight = new FedexOnlineServiceHelper.ShipService.Weight();
                reqforLabel.RequestedShipment.TotalWeight.Units = FedexOnlineServiceHelper.ShipService.WeightUnits.LB;
                reqforLabel.RequestedShipment.TotalWeight.Value = fedexOnlineItems.ShipBillWeight; //consolidated(all packages combined,not package wt.) weigt of the shippment.
                reqforLabel.RequestedShipment.Shipper = new FedexOnlineServiceHelper.ShipService.Party();

                // From Address
                string[] fromAddress = new string[3];
                // Empty or null lines leave their slot null, so StreetLines always has three
                // entries. With only From_Address1 set it is [line1, null, null].
                if (!string.IsNullOrEmpty(fedexOnlineItems.From_Address1))
                {
                    fromAddress[0] = fedexOnlineItems.From_Address1;
                }
                if (!string.IsNullOrEmpty(fedexOnlineItems.From_Address2))
                {
                    fromAddress[1] = fedexOnlineItems.From_Address2;
                }
                if (!string.IsNullOrEmpty(fedexOnlineItems.From_Address3))
                {
                    fromAddress[2] = fedexOnlineItems.From_Address3;
                }

                reqforLabel.RequestedShipment.Shipper.Address = new FedexOnlineServiceHelper.ShipService.Address()
                {
                    StreetLines = fromAddress,
                    City = fedexOnlineItems.From_City,
                    StateOrProvinceCode = fedexOnlineItems.From_State,
                    CountryCode = fedexOnlineItems.From_Country,
                    PostalCode = fedexOnlineItems.From_Postalcode
                };

                reqforLabel.RequestedShipment.Shipper.Contact = new FedexOnlineServiceHelper.ShipService.Contact()
                {
                    PersonName = fedexOnlineItems.From_Fullname,
                    CompanyName = fedexOnlineItems.From_Companyname,
                    PhoneNumber = fedexOnlineItems.From_Phone
                };

                // To Address
                string[] toAddress = new string[3];
                // Same three-slot rule as the shipper address: missing lines stay null in place.
                if (!string.IsNullOrEmpty(fedexOnlineItems.ToAddress1))
                    toAddress[0] = fedexOnlineItems.ToAddress1;
                if (!string.IsNullOrEmpty(fedexOnlineItems.ToAddress2))
                    toAddress[1] = fedexOnlineItems.ToAddress2;
                if (!string.IsNullOrEmpty(fedexOnlineItems.ToAddress3))
                    toAddress[2] = fedexOnlineItems.ToAddress3;

                reqforLabel.RequestedShipment.Recipient = new FedexOnlineServiceHelper.ShipService.Party();
                reqforLabel.RequestedShipment.Recipient.Address = new FedexOnlineServiceHelper.ShipService.Address()
                {
                    StreetLines = toAddress,
                    City = fedexOnlineItems.ToCity,
                    StateOrProvinceCode = fedexOnlineItems.ToState,
                    CountryCode = fedexOnlineItems.ToCountry,
                    PostalCode = fedexOnlineItems.ToPostalcode
                };

                reqforLabel.RequestedShipment.Recipient.Contact = new FedexOnlineServiceHelper.ShipService.Contact()
                {
                    PersonName = fedexOnlineItems.ToFullName,
                    CompanyName = fedexOnlineItems.ToCompany,
                    PhoneNumber = fedexOnlineItems.ToPhoneNumber
                };
                // With ResidentialSpecified false, XmlSerializer leaves the Residential flag out
                // of the request whatever its value.
                reqforLabel.RequestedShipment.Recipient.Address.ResidentialSpecified = false;

                reqforLabel.RequestedShipment.ShippingChargesPayment = new FedexOnlineServiceHelper.ShipService.Payment();
                reqforLabel.RequestedShipment.ShippingChargesPayment.Payor = new FedexOnlineServiceHelper.ShipService.Payor();
                reqforLabel.RequestedShipment.ShippingChargesPayment.Payor.ResponsibleParty = new FedexOnlineServiceHelper.ShipService.Party();
                // The sender pays, billed to the same account number that identifies the client.
                reqforLabel.RequestedShipment.ShippingChargesPayment.PaymentType = FedexOnlineServiceHelper.ShipService.PaymentType.SENDER;
                reqforLabel.RequestedShipment.ShippingChargesPayment.Payor.ResponsibleParty.AccountNumber = fedexOnlineItems.AccountDetails.AccountNumber;
                reqforLabel.RequestedShipment.SpecialServicesRequested = new FedexOnlineServiceHelper.ShipService.ShipmentSpecialServicesRequested();
                // Always a one-element array. A null RequestedSpecialService still yields an array
                // that holds one null.
                reqforLabel.RequestedShipment.SpecialServicesRequested.SpecialServiceTypes = new string[] { fedexOnlineItems.RequestedSpecialService };
                reqforLabel.RequestedShipment.SpecialServicesRequested.ReturnShipmentDetail = new FedexOnlineServiceHelper.ShipService.ReturnShipmentDetail();
                reqforLabel.RequestedShipment.SpecialServicesRequested.ReturnShipmentDetail.ReturnType = FedexOnlineServiceHelper.ShipService.ReturnType.FEDEX_TAG;
                reqforLabel.RequestedShipment.SpecialServicesRequested.ReturnShipmentDetail.ReturnType = FedexOnlineServiceHelper.ShipService.ReturnType.PRINT_RETURN_LABEL;
                reqforLabel.RequestedShipment.LabelSpecification = new FedexOnlineServiceHelper.ShipService.LabelSpecification();   //Label setups
                // The label is requested as a PDF on 4x6 paper in the COMMON2D layout. The
                // Specified flags must be true or XmlSerializer omits those enum values.
                reqforLabel.RequestedShipment.LabelSpecification.LabelFormatType = FedexOnlineServiceHelper.ShipService.LabelFormatType.COMMON2D;
                reqforLabel.RequestedShipment.LabelSpecification.ImageTypeSpecified = true;
                reqforLabel.RequestedShipment.LabelSpecification.ImageType = FedexOnlineServiceHelper.ShipService.ShippingDocumentImageType.PDF;
                reqforLabel.RequestedShipment.LabelSpecification.LabelStockTypeSpecified = true;
                reqforLabel.RequestedShipment.LabelSpecification.LabelStockType = FedexOnlineServiceHelper.ShipService.LabelStockType.PAPER_4X6;
                reqforLabel.RequestedShipment.RateRequestTypes = new FedexOnlineServiceHelper.ShipService.RateRequestType[1];
                // PREFERRED rating is what the reply's ShipmentRating is later read from to fill
                // ShippingCharge.
                reqforLabel.RequestedShipment.RateRequestTypes[0] = FedexOnlineServiceHelper.ShipService.RateRequestType.PREFERRED;   //rate information will be shown.
                // PackageCount is the shipment total in every request, even though each request
                // carries one line item. Three packages give PackageCount "3" in all three calls,
                // with sequence numbers "1", "2" and "3".
                reqforLabel.RequestedShipment.PackageCount = fedexOnlineItems.PackageDetails.Count.ToString();

                #region  Package Details
                for (int i = 0; i < fedexOnlineItems.PackageDetails.Count; i++)
                {
                    // The line-item array is replaced on each pass, so each call sends only the
                    // current package. Everything else in reqforLabel carries over, including a
                    // MasterTrackingId set from an earlier reply.
                    reqforLabel.RequestedShipment.RequestedPackageLineItems = new FedexOnlineServiceHelper.ShipService.RequestedPackageLineItem[1];
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0] = new FedexOnlineServiceHelper.ShipService.RequestedPackageLineItem();
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].SequenceNumber = (i + 1).ToString();
                    /* Insured Value of the package */
                    if (fedexOnlineItems.PackageDetails[i].SetDeclaredValue)
                    {
                        // InsuredValue is attached only when SetDeclaredValue is true. Otherwise
                        // the fresh line item leaves it null. The currency is always USD.
                        reqforLabel.RequestedShipment.RequestedPackageLineItems[0].InsuredValue = new FedexOnlineServiceHelper.ShipService.Money();
                        reqforLabel.RequestedShipment.RequestedPackageLineItems[0].InsuredValue.Currency = "USD";
                        reqforLabel.RequestedShipment.RequestedPackageLineItems[0].InsuredValue.Amount = fedexOnlineItems.PackageDetails[i].DeclaredValue;
                    }

                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].Dimensions = new FedexOnlineServiceHelper.ShipService.Dimensions();
                    // Dimensions are rounded to whole inches with Math.Round's default
                    // midpoint-to-even rule, then turned to text. For example, 10.5 gives "10",
                    // 11.5 gives "12" and 11.4 gives "11".
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].Dimensions.Height = Math.Round(fedexOnlineItems.PackageDetails[i].Height).ToString();
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].Dimensions.Length = Math.Round(fedexOnlineItems.PackageDetails[i].Length).ToString();
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].Dimensions.Width = Math.Round(fedexOnlineItems.PackageDetails[i].Width).ToString();
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].Dimensions.Units = FedexOnlineServiceHelper.ShipService.LinearUnits.IN;
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].Weight = new FedexOnlineServiceHelper.ShipService.Weight();
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].Weight.Units = FedexOnlineServiceHelper.ShipService.WeightUnits.LB;
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].Weight.Value = fedexOnlineItems.PackageDetails[i].WeightLb;
                    // Each package gets four references: department number from its OrderId, RMA
                    // association from the item-level Name, invoice number, and customer
                    // reference.
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences = new FedexOnlineServiceHelper.ShipService.CustomerReference[4];

                    // Department Number -- OrderId
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[0] = new FedexOnlineServiceHelper.ShipService.CustomerReference();
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[0].CustomerReferenceType = FedexOnlineServiceHelper.ShipService.CustomerReferenceType.DEPARTMENT_NUMBER;
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[0].Value = fedexOnlineItems.PackageDetails[i].OrderId;

                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[1] = new FedexOnlineServiceHelper.ShipService.CustomerReference();
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[1].CustomerReferenceType = FedexOnlineServiceHelper.ShipService.CustomerReferenceType.RMA_ASSOCIATION;
                    // Name is read from the item, not the package, so every package in the
                    // shipment sends the same value here.
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[1].Value = fedexOnlineItems.Name;

                    // Invoice Number Number - ( Pack SlipNo. )
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[2] = new FedexOnlineServiceHelper.ShipService.CustomerReference();
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[2].CustomerReferenceType = FedexOnlineServiceHelper.ShipService.CustomerReferenceType.INVOICE_NUMBER;
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[2].Value = fedexOnlineItems.PackageDetails[i].InvoiceNumber;

                    //  Reference Number - ( Order UID ) (fedex )
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[3] = new FedexOnlineServiceHelper.ShipService.CustomerReference();
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[3].CustomerReferenceType = FedexOnlineServiceHelper.ShipService.CustomerReferenceType.CUSTOMER_REFERENCE;
                    reqforLabel.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[3].Value = fedexOnlineItems.PackageDetails[i].ReferenceNumber;

                    // The endpoint is chosen again on every pass. Outside PRODUCTION the client
                    // keeps its default URL.
                    if (fedexOnlineItems.AppMode == AppMode.PRODUCTION)
                        serviceforLable.Url = "https://ws.fedex.com/web-services/ship";

                    // Declared before the logging block so the call below can follow it. Only the
                    // reply's absence would matter after that, and the call assigns it
                    // unconditionally.
                    ProcessShipmentReply replyforLabel;

                    try
                    {
                        // The request is logged before the call. A serialization or Add failure is
                        // swallowed, so it costs only the log entry and never the shipment.
                        string xmlRequestString = XmlConversionFromClassOjects(reqforLabel);
                        if (!String.IsNullOrEmpty(xmlRequestString))
                        {
                            fedExAPIXmlOutput.Add("Ship-Request-Pack" + (i + 1).ToString(), xmlRequestString);
                        }

                    }
                    catch { }

                    // The call has no inner try. A SOAP or network exception goes straight to the
                    // outer catch and ends the loop, so packages after this one are not sent.
                    replyforLabel = serviceforLable.processShipment(reqforLabel);

                    try
                    {
                        string xmlResponseString = XmlConversionFromClassOjects(replyforLabel);
                        if (!String.IsNullOrEmpty(xmlResponseString))
                        {
                            fedExAPIXmlOutput.Add("Ship-Response-Pack" + (i + 1).ToString(), xmlResponseString);
                        }

                    }
                    catch { }
                    // Both SUCCESS and WARNING count as a shipped package. Any other severity
                    // takes the else branch.
                    if (replyforLabel.HighestSeverity == ShipService.NotificationSeverityType.SUCCESS || replyforLabel.HighestSeverity == ShipService.NotificationSeverityType.WARNING)
                    {
                        // ShipStatus belongs to the whole item, not to one package: the first
                        // reply sets it, and after that only a failed package changes it.
                        if (i == 0)
                            fedexOnlineItems.ShipStatus = ShipStatus.Success;
                        if (replyforLabel.CompletedShipmentDetail != null)
                        {
                            if (replyforLabel.CompletedShipmentDetail.CompletedPackageDetails != null)      // Package details 
                            {
                                ShipService.CompletedPackageDetail[] completePackages = replyforLabel.CompletedShipmentDetail.CompletedPackageDetails;
                                // Only the first completed package and its first tracking id are
                                // read, since each request carries one package. If an array is
                                // empty, FirstOrDefault returns null, the member access throws,
                                // and the outer catch ends the loop.
                                fedexOnlineItems.PackageDetails[i].TrackingIdType = completePackages.FirstOrDefault().TrackingIds.FirstOrDefault().TrackingIdType.ToString();
                                fedexOnlineItems.PackageDetails[i].TrackingNumber = completePackages.FirstOrDefault().TrackingIds.FirstOrDefault().TrackingNumber.ToString();

                                // These are the bytes of the first part of the first package's
                                // label. The result is null when Parts is null.
                                byte[] labelResponse = completePackages?.FirstOrDefault().Label.Parts?.FirstOrDefault().Image;
                                //generates label  
                                fedexOnlineItems.PackageDetails[i].ShippinglabelFormat = completePackages != null ? completePackages.FirstOrDefault().Label.ImageType.ToString() : null;
                                if (labelResponse != null && labelResponse.Length > 0)                       // for generating  Label
                                {
                                    // The name passed in is OrderRef followed directly by the
                                    // tracking number, with PDF as the format argument.
                                    string labelFileName = FileUtility.GenerateLabelFileName(fedexOnlineItems.OrderRef + fedexOnlineItems.PackageDetails[i].TrackingNumber, ImageFormats.PDF.ToString());
                                    // An existing file is left untouched. In that case this call
                                    // does not set ShippinglabelPath.
                                    if(!File.Exists(labelFileName))
                                    {
                                        string errMessage = string.Empty;
                                        // The path is recorded only when MakeNewFile reports
                                        // success. Any error text it returns overwrites
                                        // fedexErrorMessage, while ShipStatus stays Success.
                                        if (FileUtility.MakeNewFile(labelFileName, labelResponse, ref errMessage))
                                        {
                                            fedexOnlineItems.PackageDetails[i].ShippinglabelPath = labelFileName;
                                        }
                                        if (!string.IsNullOrEmpty(errMessage))
                                        {
                                            fedexErrorMessage = errMessage;
                                        }
                                    }
                                }
                                // Reset to zero for each package, so a reply without rating data
                                // stores 0 rather than the previous package's charge.
                                decimal TotalCharge = 0.0M;     //Package wise
                                if (replyforLabel.CompletedShipmentDetail != null)       //shipping charges indicating package's shipping cost. 
                                {
                                    if (replyforLabel.CompletedShipmentDetail.ShipmentRating != null)
                                    {
                                        // Only the first rate detail is used. Count() here is LINQ
                                        // over the array.
                                        if (replyforLabel.CompletedShipmentDetail.ShipmentRating.ShipmentRateDetails != null && replyforLabel.CompletedShipmentDetail.ShipmentRating.ShipmentRateDetails.Count() > 0)
                                        {
                                            if (replyforLabel.CompletedShipmentDetail.ShipmentRating.ShipmentRateDetails[0].TotalNetCharge != null)
                                            {
                                                // The amount is a decimal, so this string check
                                                // never skips it.
                                                if (!string.IsNullOrEmpty(Convert.ToString(replyforLabel.CompletedShipmentDetail.ShipmentRating.ShipmentRateDetails[0].TotalNetCharge.Amount)))
                                                {
                                                    TotalCharge = replyforLabel.CompletedShipmentDetail.ShipmentRating.ShipmentRateDetails[0].TotalNetCharge.Amount;
                                                }
                                            }
                                        }
                                    }
                                }
                                // The charge is stored even when it is zero.
                                fedexOnlineItems.PackageDetails[i].ShippingCharge = TotalCharge;
                            }
                            // Each reply that carries a master id overwrites the one on the
                            // request. The same id is also copied onto this package's own fields.
                            if (replyforLabel.CompletedShipmentDetail.MasterTrackingId != null)
                            {
                                // The packages after this one are sent under the same master
                                // tracking id, so they join this shipment.
                                reqforLabel.RequestedShipment.MasterTrackingId = replyforLabel.CompletedShipmentDetail.MasterTrackingId;
                                fedexOnlineItems.PackageDetails[i].MasterTrackingId = replyforLabel.CompletedShipmentDetail.MasterTrackingId.TrackingNumber;
                                fedexOnlineItems.PackageDetails[i].MasterTrackingIdType = replyforLabel.CompletedShipmentDetail.MasterTrackingId.TrackingIdType.ToString();
                                fedexOnlineItems.PackageDetails[i].MasterTrackingFormID = replyforLabel.CompletedShipmentDetail.MasterTrackingId.FormId;
                            }
                            if (replyforLabel.CompletedShipmentDetail.OperationalDetail != null)
                            {
                                ShipmentOperationalDetail sd = replyforLabel.CompletedShipmentDetail.OperationalDetail;
                                // Each operational value is stored as text through ToString, per
                                // package.
                                fedexOnlineItems.PackageDetails[i].DestinationLocationNumber = sd.DestinationLocationNumber.ToString();
                                fedexOnlineItems.PackageDetails[i].OriginLocationNumber = sd.OriginLocationNumber.ToString();
                                fedexOnlineItems.PackageDetails[i].DeliveryDate = sd.DeliveryDate.ToString();
                                fedexOnlineItems.PackageDetails[i].TransitTime = sd.TransitTime.ToString();
                                fedexOnlineItems.PackageDetails[i].DeliveryDay = sd.DeliveryDay.ToString();
                            }
                        }
                    }
                    else
                    {
                        // One failed package marks the whole item Failed, and the loop goes on to
                        // the next package. With packages 1 ok, 2 failed and 3 ok, the result is
                        // Failed, because only the pass with i == 0 sets Success.
                        fedexOnlineItems.ShipStatus = ShipStatus.Failed;
                        // The message is the severity, then " : ", then the first notification's
                        // text. An empty Notifications array throws into the outer catch, which
                        // ends the loop and replaces this message.
                        fedexErrorMessage = Convert.ToString(replyforLabel.HighestSeverity) + " : " + replyforLabel.Notifications[0].Message;
                    }
                }
                #endregion

            }
            catch (Exception exception)
            {
                // Only the exception message is kept. Packages handled before the exception keep
                // the values already written to them.
                fedexErrorMessage = exception.Message;
            }
        }

        /// <summary>
        /// Returns a new model rather than the one passed in. Only CloserAvailable and
        /// CloserFormPath are set on it, and the input supplies just credentials and AppMode.
        /// errmsg is cleared first, so a successful close without a manifest returns
        /// CloserAvailable false and an empty errmsg.
        /// </summary>
        public FedexOnlineItemsModel CloseTheDay(FedexOnlineItemsModel fdxoAccountItem, ref string errmsg, ref Dictionary<string, string> fedExCloseTheDayCallXmlOutput)
        {
            FedexOnlineItemsModel item = new FedexOnlineItemsModel();
            item.CloserAvailable = false;
            fedExCloseTheDayCallXmlOutput.Clear();
            errmsg = string.Empty;
            try
            {
                CloseService.CloseService fedservice = new CloseService.CloseService();

                CloseService.GroundCloseRequest groundCloseRequest = new CloseService.GroundCloseRequest();

                // Authentication setting
                groundCloseRequest.WebAuthenticationDetail = new CloseService.WebAuthenticationDetail();
                groundCloseRequest.WebAuthenticationDetail.UserCredential = new CloseService.WebAuthenticationCredential();
                groundCloseRequest.WebAuthenticationDetail.UserCredential.Key = fdxoAccountItem.AccountDetails.UserCredentialKey;
                groundCloseRequest.WebAuthenticationDetail.UserCredential.Password = fdxoAccountItem.AccountDetails.UserCredentialPassword;

                groundCloseRequest.ClientDetail = new CloseService.ClientDetail();
                groundCloseRequest.ClientDetail.AccountNumber = fdxoAccountItem.AccountDetails.AccountNumber;
                groundCloseRequest.ClientDetail.MeterNumber = fdxoAccountItem.AccountDetails.MeterNumber;
                groundCloseRequest.Version = new CloseService.VersionId();

                // The cutoff is one tick before the next local midnight. DateTime.Today at 00:00
                // plus one day, minus one tick, gives 23:59:59.9999999 of today, so every shipment
                // from today is included.
                DateTime tomorrow = DateTime.Today.AddDays(1);
                DateTime todayend = tomorrow.AddTicks(-1);

                // The Specified flag must be true or XmlSerializer omits the cutoff time from the
                // request.
                groundCloseRequest.TimeUpToWhichShipmentsAreToBeClosedSpecified = true;
                groundCloseRequest.TimeUpToWhichShipmentsAreToBeClosed = todayend;


                // Outside PRODUCTION the client keeps its default URL.
                if (fdxoAccountItem.AppMode == AppMode.PRODUCTION)
                {
                    fedservice.Url = "https://gateway.fedex.com/web-services/close";
                }
                try
                {
                    // Logging failures are swallowed, so they never block the close call.
                    string xmlRequestString = XmlConversionFromClassOjects(groundCloseRequest);
                    if (!String.IsNullOrEmpty(xmlRequestString))
                    {
                        fedExCloseTheDayCallXmlOutput.Add("GroundClose-Request", xmlRequestString);
                    }

                }
                catch { }
                // A SOAP or network exception goes to the outer catch, which prefixes the message
                // with the method name.
                CloseService.GroundCloseReply reply = fedservice.groundClose(groundCloseRequest);

                try
                {
                    string xmlResponseString = XmlConversionFromClassOjects(reply);
                    if (!String.IsNullOrEmpty(xmlResponseString))
                    {
                        fedExCloseTheDayCallXmlOutput.Add("GroundClose-Response", xmlResponseString);
                    }

                }
                catch { }
                // The comparison uses the enum's name, and only SUCCESS counts here, unlike
                // GenerateLabel, which also accepts WARNING. A WARNING reply goes to the else
                // branch and reports its first notification.
                if (reply.HighestSeverity.ToString() == "SUCCESS")
                {
                    CloseService.ManifestFile file = reply.Manifest;
                    if (file != null)
                    {
                        byte[] closeFormResponse = file.File;
                        string contString = System.Text.Encoding.ASCII.GetString(closeFormResponse);
                        // Availability and path are set before the write, and the path is kept
                        // whatever MakeNewFile returns. Any error text it produces is left in
                        // errmsg for the caller.
                        item.CloserAvailable = true;
                        // The name comes from the manifest's own FileName with "txt" as the format
                        // argument.
                        string fileName = FileUtility.GenerateLabelFileName(file.FileName, "txt");
                        item.CloserFormPath = fileName;
                        FileUtility.MakeNewFile(fileName, closeFormResponse, ref errmsg);
                    }
                }
                else
                {
                    CloseService.Notification[] notes = reply.Notifications;
                    // Only the first notification's message is reported. An empty array throws
                    // into the outer catch.
                    errmsg = notes[0].Message.ToString();
                }

            }
            catch (Exception e)
            {
                errmsg = "CloseTheDay() !ERROR : " + e.Message.ToString();
            }
            return item;
        }

        /// <summary>
        /// Deletes the shipment identified by trackingCode and returns true only when the reply's
        /// severity is SUCCESS. errMsg and the dictionary are cleared first, and the dictionary
        /// gets "VoidShipment-Request" and "VoidShipment-Response".
        /// </summary>
        public bool VoidShipment(FedexOnlineItemsModel fedexOnlineItems, string trackingCode, ref string errMsg, ref Dictionary<string, string> fedExVoidShipmentCallXmlOutput)
        {
            bool status = false;
            errMsg = string.Empty;
            fedExVoidShipmentCallXmlOutput.Clear();
            try
            {
                ShipService.DeleteShipmentRequest deleteRequest = new ShipService.DeleteShipmentRequest();
                FedexOnlineServiceHelper.ShipService.ShipService serviceforLable = new FedexOnlineServiceHelper.ShipService.ShipService();
                deleteRequest.WebAuthenticationDetail = new ShipService.WebAuthenticationDetail();
                deleteRequest.WebAuthenticationDetail.UserCredential = new ShipService.WebAuthenticationCredential();
                deleteRequest.WebAuthenticationDetail.UserCredential.Key = fedexOnlineItems.AccountDetails.UserCredentialKey;
                deleteRequest.WebAuthenticationDetail.UserCredential.Password = fedexOnlineItems.AccountDetails.UserCredentialPassword;
                deleteRequest.ClientDetail = new ShipService.ClientDetail();
                deleteRequest.ClientDetail.AccountNumber = fedexOnlineItems.AccountDetails.AccountNumber;
                deleteRequest.ClientDetail.MeterNumber = fedexOnlineItems.AccountDetails.MeterNumber;
                deleteRequest.Version = new ShipService.VersionId();
                deleteRequest.TrackingId = new ShipService.TrackingId();
                // The Specified flag must be true or XmlSerializer omits the type chosen below.
                // With a null ServiceType the test below is false, so GROUND is used. A name
                // containing "GROUND" also gives GROUND, and any other name gives FEDEX.
                deleteRequest.TrackingId.TrackingIdTypeSpecified = true;
                // Ground services track under GROUND and the others under FEDEX, the type that
                // the ship reply gave the package.
                deleteRequest.TrackingId.TrackingIdType = fedexOnlineItems.ServiceType != null && !fedexOnlineItems.ServiceType.Contains("GROUND") ? ShipService.TrackingIdType.FEDEX : ShipService.TrackingIdType.GROUND;
                deleteRequest.TrackingId.TrackingNumber = trackingCode;
                // DELETE_ALL_PACKAGES asks for every package of the shipment tied to this tracking
                // number to be deleted, not just one.
                deleteRequest.DeletionControl = ShipService.DeletionControlType.DELETE_ALL_PACKAGES;
                // This is the same ship endpoint that GenerateLabel uses. Outside PRODUCTION the
                // client's default URL stays.
                if (fedexOnlineItems.AppMode == AppMode.PRODUCTION)
                {
                    serviceforLable.Url = "https://ws.fedex.com/web-services/ship";
                }
                ShipmentReply reply;
                try
                {
                    string xmlRequestString = XmlConversionFromClassOjects(deleteRequest);
                    if (!String.IsNullOrEmpty(xmlRequestString))
                    {
                        fedExVoidShipmentCallXmlOutput.Add("VoidShipment-Request", xmlRequestString);
                    }

                }
                catch { }

                // A SOAP or network exception skips the response logging and reaches the outer
                // catch, leaving status false.
                reply = serviceforLable.deleteShipment(deleteRequest);

                try
                {
                    string xmlResString = XmlConversionFromClassOjects(reply);
                    if (!String.IsNullOrEmpty(xmlResString))
                    {
                        fedExVoidShipmentCallXmlOutput.Add("VoidShipment-Response", xmlResString);
                    }

                }
                catch { }
                // Only SUCCESS returns true. A WARNING is reported as an error like any other
                // severity.
                if (reply.HighestSeverity.ToString() == "SUCCESS")
                {
                    status = true;
                }
                else
                {
                    ShipService.Notification[] notes = reply.Notifications;
                    // The message is the severity name, a colon, then the first notification's
                    // text, for example "ERROR:" followed by that text.
                    errMsg = reply.HighestSeverity.ToString() + ":" + notes[0].Message.ToString();
                }
            }
            catch (Exception ex)
            {
                // The method name is prefixed so the caller can tell this exception text apart
                // from a notification message.
                errMsg = "VoidShipment() !ERROR : " + ex.Message.ToString();
            }
            return status;
        }
    }
}
