/*
 * Quotes a FedEx Ground rate for an order through the SOAP rate web service client in RateService.
 * GetRates fills one RateRequest with credentials, fixed shipment options and the sender and
 * recipient from the model. It then loops over the packages, replacing the line item each time and
 * calling getRates once per package. XmlConversionFromClassOjects turns each request and reply
 * into XML text for the caller's log dictionary. Success or failure goes to the model's
 * ShipStatus, error text goes to fedexErrorMessage, and the method returns a single decimal
 * charge.
 */
using FedexOnlineServiceHelper.RateService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace FedexOnlineServiceHelper
{
    public class FedexOnlineRateService
    {
        /// <summary>
        /// Serializes the argument by its runtime type with XmlSerializer and returns the
        /// document's XML. Any failure, including a null argument, yields an empty string, which
        /// callers treat as nothing to log.
        /// </summary>
        public string XmlConversionFromClassOjects(object classObject)
        {
            string XmlizedString = string.Empty;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlSerializer xmlSerializer = new XmlSerializer(classObject.GetType());
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    xmlSerializer.Serialize(memoryStream, classObject);
                    // Rewinds the stream the serializer just wrote; without this, Load would start
                    // at the end and throw, and the method would return an empty string.
                    memoryStream.Position = 0;
                    // Loading into XmlDocument and reading InnerXml drops the byte-order mark that
                    // the serializer writes to the stream; the XML declaration stays.
                    xmlDoc.Load(memoryStream);
                    XmlizedString = xmlDoc.InnerXml;
                }
            }
            catch
            {

            }
            return XmlizedString;
        }
        /// <summary>
        /// Returns the FEDEX_GROUND total net charge found in the replies, or 0 if none was found.
        /// Log keys are "Rate-Request-Pack" and "Rate-Response-Pack" plus the one-based package
        /// number.
        /// </summary>
        public decimal GetRates(FedexOnlineItemsModel fedexOnlineItems, ref Dictionary<string, string> fedExAPIXmlOutput, ref string fedexErrorMessage)
        {
            decimal shippingCharges = 0.0M;
            // Cleared because Dictionary.Add throws on a duplicate key, and the same keys,
            // starting with "Rate-Request-Pack1", come back on every call.
            fedExAPIXmlOutput.Clear();
            try
            {
                // One request object and one service client serve every package in the loop below;
                // only the line item and, in production, the URL change between calls.
                FedexOnlineServiceHelper.RateService.RateRequest request = new FedexOnlineServiceHelper.RateService.RateRequest();
                request.WebAuthenticationDetail = new WebAuthenticationDetail();
                RateService.RateService service = new RateService.RateService();
                // Trim on a null key or password throws NullReferenceException, which the outer
                // catch reports as the error message before any request is sent.
                request.WebAuthenticationDetail.UserCredential = new WebAuthenticationCredential()
                {
                    Key = fedexOnlineItems.AccountDetails.UserCredentialKey.Trim(),
                    Password = fedexOnlineItems.AccountDetails.UserCredentialPassword.Trim()
                };

                request.ClientDetail = new ClientDetail
                {
                    AccountNumber = fedexOnlineItems.AccountDetails.AccountNumber,
                    MeterNumber = fedexOnlineItems.AccountDetails.MeterNumber,
                    IntegratorId = fedexOnlineItems.AccountDetails.IntegratorID
                };

                request.TransactionDetail = new TransactionDetail
                {
                    CustomerTransactionId = fedexOnlineItems.OrderRef
                };

                request.Version = new VersionId();//WSDL version information, value is automatically set from wsdl

                request.RequestedShipment = new RequestedShipment();
                // The shipment options are fixed here: this method does not read the model's
                // ServiceType, PackageType or RequestedSpecialService.
                request.RequestedShipment.ShipTimestamp = DateTime.Now;
                request.RequestedShipment.PackagingType = PackagingType.YOUR_PACKAGING;
                request.RequestedShipment.DropoffType = DropoffType.REGULAR_PICKUP;
                request.RequestedShipment.ServiceType = ServiceType.FEDEX_GROUND;

                request.RequestedShipment.TotalWeight = new Weight();
                request.RequestedShipment.TotalWeight.Units = WeightUnits.LB;
                request.RequestedShipment.TotalWeight.Value = fedexOnlineItems.ShipBillWeight;
                // The generated SOAP classes pair value-type members with a Specified flag, and
                // XmlSerializer writes the value only when its flag is true, so each flag is set
                // next to its value.
                request.RequestedShipment.TotalWeight.UnitsSpecified = true;
                request.RequestedShipment.TotalWeight.ValueSpecified = true;

                request.RequestedShipment.Shipper = new Party();
                // A fixed three-slot array, unlike the REST label call's list: a blank line leaves
                // a null slot, so Address1 "A", Address2 "" and Address3 "C" give ["A", null,
                // "C"].
                string[] fromAddressLines = new string[3];
                if (!string.IsNullOrEmpty(fedexOnlineItems.From_Address1))
                {
                    fromAddressLines[0] = fedexOnlineItems.From_Address1;
                }
                if (!string.IsNullOrEmpty(fedexOnlineItems.From_Address2))
                {
                    fromAddressLines[1] = fedexOnlineItems.From_Address2;
                }
                if (!string.IsNullOrEmpty(fedexOnlineItems.From_Address3))
                {
                    fromAddressLines[2] = fedexOnlineItems.From_Address3;
                }
                request.RequestedShipment.Shipper.Address = new Address
                {
                    StreetLines = fromAddressLines,
                    City = fedexOnlineItems.From_City,
                    StateOrProvinceCode = fedexOnlineItems.From_State,
                    CountryCode = fedexOnlineItems.From_Country,
                    PostalCode = fedexOnlineItems.From_Postalcode,
                };
                request.RequestedShipment.Shipper.Contact = new Contact
                {
                    PersonName = fedexOnlineItems.From_Fullname,
                    CompanyName = fedexOnlineItems.From_Companyname,
                    PhoneNumber = fedexOnlineItems.From_Phone
                };

                string[] toAddressLines = new string[3];
                if (!string.IsNullOrEmpty(fedexOnlineItems.ToAddress1))
                    toAddressLines[0] = fedexOnlineItems.ToAddress1;
                if (!string.IsNullOrEmpty(fedexOnlineItems.ToAddress2))
                    toAddressLines[1] = fedexOnlineItems.ToAddress2;
                if (!string.IsNullOrEmpty(fedexOnlineItems.ToAddress3))
                    toAddressLines[2] = fedexOnlineItems.ToAddress3;

                request.RequestedShipment.Recipient = new Party();
                request.RequestedShipment.Recipient.Address = new Address
                {
                    StreetLines = toAddressLines,
                    City = fedexOnlineItems.ToCity,
                    StateOrProvinceCode = fedexOnlineItems.ToState,
                    CountryCode = fedexOnlineItems.ToCountry,
                    PostalCode = fedexOnlineItems.ToPostalcode,
                };
                request.RequestedShipment.Recipient.Contact = new Contact
                {
                    PersonName = fedexOnlineItems.ToFullName,
                    CompanyName = fedexOnlineItems.ToCompany,
                    PhoneNumber = fedexOnlineItems.ToPhoneNumber
                };

                // With ResidentialSpecified false, the Residential flag is left out of the
                // request.
                request.RequestedShipment.Recipient.Address.ResidentialSpecified = false;


                request.RequestedShipment.ShippingChargesPayment = new Payment();
                request.RequestedShipment.ShippingChargesPayment.Payor = new Payor();
                request.RequestedShipment.ShippingChargesPayment.Payor.ResponsibleParty = new Party();
                request.RequestedShipment.ShippingChargesPayment.PaymentType = PaymentType.SENDER;
                // Charges are billed to the sender; the same account number is also set on
                // ClientDetail above.
                request.RequestedShipment.ShippingChargesPayment.Payor.ResponsibleParty.AccountNumber = fedexOnlineItems.AccountDetails.AccountNumber;

                request.RequestedShipment.SpecialServicesRequested = new ShipmentSpecialServicesRequested();
                request.RequestedShipment.SpecialServicesRequested.SpecialServiceTypes = new ShipmentSpecialServiceType[1];
                request.RequestedShipment.SpecialServicesRequested.SpecialServiceTypes[0] = ShipmentSpecialServiceType.RETURN_SHIPMENT;
                request.RequestedShipment.SpecialServicesRequested.ReturnShipmentDetail = new ReturnShipmentDetail();
                request.RequestedShipment.SpecialServicesRequested.ReturnShipmentDetail.ReturnType = ReturnType.FEDEX_TAG;
                request.RequestedShipment.SpecialServicesRequested.ReturnShipmentDetail.ReturnType = ReturnType.PRINT_RETURN_LABEL;
                request.RequestedShipment.SpecialServicesRequested.ReturnShipmentDetail.ReturnTypeSpecified = true;

                request.RequestedShipment.LabelSpecification = new LabelSpecification();
                request.RequestedShipment.LabelSpecification.LabelFormatType = LabelFormatType.COMMON2D;
                request.RequestedShipment.LabelSpecification.ImageTypeSpecified = true;
                request.RequestedShipment.LabelSpecification.ImageType = ShippingDocumentImageType.PDF;
                request.RequestedShipment.LabelSpecification.LabelStockTypeSpecified = true;
                request.RequestedShipment.LabelSpecification.LabelStockType = LabelStockType.PAPER_4X6;

                request.RequestedShipment.RateRequestTypes = new RateRequestType[1];
                // PREFERRED is the only rate type requested, unlike the REST call's LIST and
                // ACCOUNT.
                request.RequestedShipment.RateRequestTypes[0] = RateRequestType.PREFERRED;

                // Set once to the total count and copied into each line item's GroupPackageCount.
                request.RequestedShipment.PackageCount = fedexOnlineItems.PackageDetails.Count.ToString();


                // Each pass swaps in a new one-element line item array, so every getRates call
                // carries one package. With three packages there are three calls with
                // SequenceNumber "1", "2" and "3", each with PackageCount "3".
                for (int i = 0; i < fedexOnlineItems.PackageDetails.Count; i++)
                {
                    request.RequestedShipment.RequestedPackageLineItems = new RequestedPackageLineItem[1];
                    request.RequestedShipment.RequestedPackageLineItems[0] = new RequestedPackageLineItem();

                    request.RequestedShipment.RequestedPackageLineItems[0].SequenceNumber = (i + 1).ToString();
                    // InsuredValue is set only when SetDeclaredValue is true; because the line
                    // item is new on each pass, an insured value never carries over to the next
                    // package.
                    if (fedexOnlineItems.PackageDetails[i].SetDeclaredValue)
                    {
                        request.RequestedShipment.RequestedPackageLineItems[0].InsuredValue = new Money();
                        request.RequestedShipment.RequestedPackageLineItems[0].InsuredValue.Currency = "USD";
                        request.RequestedShipment.RequestedPackageLineItems[0].InsuredValue.Amount = fedexOnlineItems.PackageDetails[i].DeclaredValue;
                    }
                    request.RequestedShipment.RequestedPackageLineItems[0].Dimensions = new Dimensions();
                    // Math.Round on decimal rounds halves to even, so 10.5 becomes "10" and 11.5
                    // becomes "12".
                    request.RequestedShipment.RequestedPackageLineItems[0].Dimensions.Height = Math.Round(fedexOnlineItems.PackageDetails[i].Height).ToString();
                    request.RequestedShipment.RequestedPackageLineItems[0].Dimensions.Length = Math.Round(fedexOnlineItems.PackageDetails[i].Length).ToString();
                    request.RequestedShipment.RequestedPackageLineItems[0].Dimensions.Width = Math.Round(fedexOnlineItems.PackageDetails[i].Width).ToString();
                    request.RequestedShipment.RequestedPackageLineItems[0].Dimensions.Units = LinearUnits.IN;
                    request.RequestedShipment.RequestedPackageLineItems[0].Dimensions.UnitsSpecified = true;

                    // The per-package weight is sent unrounded, while TotalWeight above comes from
                    // ShipBillWeight.
                    request.RequestedShipment.RequestedPackageLineItems[0].Weight = new Weight();
                    request.RequestedShipment.RequestedPackageLineItems[0].Weight.Units = WeightUnits.LB;
                    request.RequestedShipment.RequestedPackageLineItems[0].Weight.Value = fedexOnlineItems.PackageDetails[i].WeightLb;
                    request.RequestedShipment.RequestedPackageLineItems[0].Weight.UnitsSpecified = true;
                    request.RequestedShipment.RequestedPackageLineItems[0].Weight.ValueSpecified = true;

                    request.RequestedShipment.RequestedPackageLineItems[0].GroupPackageCount = request.RequestedShipment.PackageCount;

                    // All four references are always sent, even when a value is null or empty,
                    // unlike the REST label call, which skips empty ones.
                    request.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences = new CustomerReference[4];
                    request.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[0] = new CustomerReference();
                    request.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[0].CustomerReferenceType = CustomerReferenceType.DEPARTMENT_NUMBER;
                    request.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[0].Value = fedexOnlineItems.PackageDetails[i].OrderId;

                    request.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[1] = new CustomerReference();
                    request.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[1].CustomerReferenceType = CustomerReferenceType.RMA_ASSOCIATION;
                    request.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[1].Value = fedexOnlineItems.Name;

                    request.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[2] = new CustomerReference();
                    request.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[2].CustomerReferenceType = CustomerReferenceType.INVOICE_NUMBER;
                    request.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[2].Value = fedexOnlineItems.PackageDetails[i].InvoiceNumber;

                    request.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[3] = new CustomerReference();
                    request.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[3].CustomerReferenceType = CustomerReferenceType.CUSTOMER_REFERENCE;
                    request.RequestedShipment.RequestedPackageLineItems[0].CustomerReferences[3].Value = fedexOnlineItems.PackageDetails[i].ReferenceNumber;

                    // PRODUCTION picks the live endpoint; any other value keeps the client's
                    // default URL.
                    if (fedexOnlineItems.AppMode == AppMode.PRODUCTION)
                        service.Url = "https://ws.fedex.com/web-services/rate";


                    try
                    {
                        // The request is logged before the call, so a getRates exception still
                        // leaves its request text; empty serializations are not added.
                        var requestXmlString = XmlConversionFromClassOjects(request);
                        if (!string.IsNullOrEmpty(requestXmlString))
                        {
                            fedExAPIXmlOutput.Add("Rate-Request-Pack" + (i + 1), requestXmlString);
                        }
                    }
                    catch { }

                    // A blocking SOAP call; an exception here skips the rest of the loop and goes
                    // to the outer catch.
                    FedexOnlineServiceHelper.RateService.RateReply reply = service.getRates(request);
                    try
                    {
                        var responseXmlString = XmlConversionFromClassOjects(reply);
                        if (!string.IsNullOrEmpty(responseXmlString))
                        {
                            fedExAPIXmlOutput.Add("Rate-Response-Pack" + (i + 1), responseXmlString);
                        }
                    }
                    catch { }


                    // WARNING replies count as successes and are read for rates the same way as
                    // SUCCESS replies.
                    if (reply.HighestSeverity == NotificationSeverityType.SUCCESS ||
                        (reply.HighestSeverity == NotificationSeverityType.WARNING))
                    {
                        // The first reply sets the status; after that only a failed package
                        // changes it.
                        if (i == 0)
                            fedexOnlineItems.ShipStatus = ShipStatus.Success;
                        if (reply.RateReplyDetails != null)
                        {
                            foreach (RateReplyDetail rateReply in reply.RateReplyDetails)
                            {
                                // Matches by enum name, so only FEDEX_GROUND details contribute
                                // and other services in the reply are ignored.
                                var serviceType = rateReply.ServiceType.ToString();
                                if (serviceType == ServiceType.FEDEX_GROUND.ToString())
                                {
                                    foreach (RatedShipmentDetail ratedShipmentDetail in rateReply.RatedShipmentDetails)
                                    {
                                        // Each match overwrites shippingCharges, so the return
                                        // value is the last matched amount: packages rated at
                                        // 12.40 and then 15.10 return 15.10.
                                        shippingCharges = ratedShipmentDetail.ShipmentRateDetail.TotalNetFedExCharge.Amount;
                                    }
                                }
                            }
                        }
                        
                    }
                    else
                    {
                        fedexOnlineItems.ShipStatus = ShipStatus.Failed;
                        // Takes the first notification's message. The loop goes on to later
                        // packages, and each later failure overwrites this text.
                        fedexErrorMessage = Convert.ToString(reply.HighestSeverity) + " : " + reply.Notifications[0].Message;
                      
                    }


                }

            }
            catch (Exception exp)
            {
                // Only the message is recorded here; ShipStatus keeps whatever earlier packages
                // set, and shippingCharges keeps any amount already found.
                fedexErrorMessage = exp.Message;
            }
            return shippingCharges;
        }


        
    }
}
