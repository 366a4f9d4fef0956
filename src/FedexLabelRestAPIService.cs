/*
 * Creates FedEx return-shipment labels through the REST ship endpoint, sending one POST per entry
 * in the model's PackageDetails. For each package it turns the order and package fields into an
 * anonymous object graph and serializes it with Json.NET. It records the request and response text
 * in the caller's dictionary and, on success, writes the tracking number, the decoded PDF label
 * path and the charge back onto that package. The caller supplies a bearer token and both ref
 * outputs, and ShipStatus on the model reports the outcome. The first non-success response stops
 * the loop, so earlier packages keep their results and later ones are never sent.
 */
using FedexOnlineServiceHelper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace FedexOnlineServiceHelper
{
    public class FedexLabelRestAPIService
    {
        

        /// <summary>
        /// Read once when the instance is created, and every POST goes to this configured address;
        /// a missing setting leaves it null.
        /// </summary>
        string shipUrl = System.Configuration.ConfigurationManager.AppSettings["FedexShipUrl"];
        
        /// <summary>
        /// Keys written to fedExAPIOutput are "REST-Request-" and "REST-Response-" followed by the
        /// zero-based package index, for example "REST-Request-0" for the first package.
        /// </summary>
        public void GenerateLabelRest(FedexOnlineItemsModel fedexOnlineItems, string accessToken, ref Dictionary<string, string> fedExAPIOutput, ref string fedexErrorMessage)
        {
            // Cleared first because Dictionary.Add throws on an existing key, so a dictionary
            // reused from an earlier call would otherwise fail on "REST-Request-0".
            fedExAPIOutput.Clear();
            
            try
            {
                
                // The handler goes to HttpClient with the default disposeHandler behaviour, so
                // disposing the client at the end of the using block also disposes the handler.
                HttpClientHandler httpClientHandler = new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                };

                using (HttpClient client = new HttpClient(httpClientHandler))
                {
                    // Set once on the client, so every package request in the loop carries the
                    // same token.
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    

                    // Each package becomes its own shipment with a single line item, and index i
                    // also names the log keys.
                    for (int i = 0; i < fedexOnlineItems.PackageDetails.Count; i++)
                    {
                        var package = fedexOnlineItems.PackageDetails[i];
                        // Null or empty address lines are skipped so streetLines has no gaps:
                        // Address1 "A", Address2 "" and Address3 "C" give ["A", "C"]. Both lists
                        // are rebuilt on every iteration with the same values.
                        var fromStreetLines = new List<string>();
                        if (!string.IsNullOrEmpty(fedexOnlineItems.From_Address1))
                            fromStreetLines.Add(fedexOnlineItems.From_Address1);
                        if (!string.IsNullOrEmpty(fedexOnlineItems.From_Address2))
                            fromStreetLines.Add(fedexOnlineItems.From_Address2);
                        if (!string.IsNullOrEmpty(fedexOnlineItems.From_Address3))
                            fromStreetLines.Add(fedexOnlineItems.From_Address3);
                        var toStreetLines = new List<string>();
                        if (!string.IsNullOrEmpty(fedexOnlineItems.ToAddress1))
                            toStreetLines.Add(fedexOnlineItems.ToAddress1);
                        if (!string.IsNullOrEmpty(fedexOnlineItems.ToAddress2))
                            toStreetLines.Add(fedexOnlineItems.ToAddress2);
                        if (!string.IsNullOrEmpty(fedexOnlineItems.ToAddress3))
                            toStreetLines.Add(fedexOnlineItems.ToAddress3);


                        // A dictionary rather than an anonymous type, so that insuredValue and
                        // customerReferences can be added conditionally; Json.NET writes its keys
                        // as JSON properties. Math.Round on decimal rounds halves to even, so 10.5
                        // becomes 10 and 11.5 becomes 12, while weight is sent unrounded.
                        var packageDetail = new Dictionary<string, object>
                        {
                            { "weight", new { units = "LB", value = package.WeightLb } },
                            { "dimensions", new { length = Math.Round(package.Length), width = Math.Round(package.Width), height = Math.Round(package.Height), units = "IN" } }
                            
                        };
                        // insuredValue appears only when SetDeclaredValue is true; DeclaredValue
                        // alone has no effect.
                        if(package.SetDeclaredValue)
                        {
                            packageDetail["insuredValue"] = new { currency = "USD", amount = package.DeclaredValue };
                        }
                        // Only non-empty values become references, so the array may be empty. Name
                        // comes from the order, so every package carries the same RMA_ASSOCIATION
                        // value.
                        var customerReferences = new List<object>();
                        if (!string.IsNullOrEmpty(package.OrderId))
                            customerReferences.Add(new { customerReferenceType = "DEPARTMENT_NUMBER", value = package.OrderId });
                        if (!string.IsNullOrEmpty(fedexOnlineItems.Name))
                            customerReferences.Add(new { customerReferenceType = "RMA_ASSOCIATION", value = fedexOnlineItems.Name });
                        if (!string.IsNullOrEmpty(package.InvoiceNumber))
                            customerReferences.Add(new { customerReferenceType = "INVOICE_NUMBER", value = package.InvoiceNumber });
                        if (!string.IsNullOrEmpty(package.ReferenceNumber))
                            customerReferences.Add(new { customerReferenceType = "CUSTOMER_REFERENCE", value = package.ReferenceNumber });

                        packageDetail["customerReferences"] = customerReferences; // Add customerReferences as an array

                        // shipDatestamp is the local time of each POST. Only the two company names
                        // are coalesced to "", and other null fields are written as JSON null
                        // under Json.NET's default settings.
                        var requestedShipment = new
                        {
                            shipDatestamp = DateTime.Now,
                            dropoffType = "DROPOFF_AT_FEDEX_LOCATION",
                           serviceType = fedexOnlineItems.ServiceType,
                            packagingType = fedexOnlineItems.PackageType,
                            shipper = new
                            {
                                contact = new
                                {
                                    personName = fedexOnlineItems.From_Fullname,
                                    companyName = fedexOnlineItems.From_Companyname ?? "",
                                    phoneNumber = fedexOnlineItems.From_Phone
                                },
                                address = new
                                {
                                    streetLines = fromStreetLines,
                                    city = fedexOnlineItems.From_City,
                                    stateOrProvinceCode = fedexOnlineItems.From_State,
                                    postalCode = fedexOnlineItems.From_Postalcode,
                                    countryCode = fedexOnlineItems.From_Country
                                }
                            },
                            recipients = new[]
                            {
                                new
                                {
                                    contact = new
                                    {
                                        personName = fedexOnlineItems.ToFullName,
                                        companyName = fedexOnlineItems.ToCompany ?? "",
                                        phoneNumber = fedexOnlineItems.ToPhoneNumber
                                    },
                                    address = new
                                    {
                                        streetLines = toStreetLines, 
                                        city = fedexOnlineItems.ToCity,
                                        stateOrProvinceCode = fedexOnlineItems.ToState, 
                                        postalCode = fedexOnlineItems.ToPostalcode,  
                                        countryCode = fedexOnlineItems.ToCountry
                                    }
                                }
                            },
                            shippingChargesPayment = new
                            {
                                paymentType = "SENDER",
                                payor = new
                                {
                                    responsibleParty = new
                                    {
                                        accountNumber = new { value = fedexOnlineItems.AccountDetails.AccountNumber },
                                        address = new { countryCode = fedexOnlineItems.From_Country }
                                    }
                                }
                            },
                            rateRequestType = new[] { "LIST", "ACCOUNT" },
                            requestedPackageLineItems = new[] { packageDetail }, // package level data 
                            specialServicesRequested = new
                            {
                                specialServiceTypes = new[] { fedexOnlineItems.RequestedSpecialService },
                                returnShipmentDetail = new { returnType = "PRINT_RETURN_LABEL" }
                            },
                            labelSpecification = new
                            {
                                LabelFormatType = "PDF",
                                labelStockType = "PAPER_4X6"
                            }

                        };

                        // The account number appears both here and inside shippingChargesPayment.
                        // The success branch reads the label from encodedLabel in the response.
                        var requestPayload = new
                        {
                            labelResponseOptions = "LABEL",
                            accountNumber = new { value = fedexOnlineItems.AccountDetails.AccountNumber },
                            requestedShipment = requestedShipment
                        };

                        var jsonContent = JsonConvert.SerializeObject(requestPayload);
                        // Blocks on .Result for the response and again for the body text. A
                        // non-success status does not throw, so its body reaches the else branch,
                        // while a transport failure surfaces as an exception from .Result and
                        // lands in the outer catch.
                        var responseMessage = client.PostAsync(shipUrl, new StringContent(jsonContent, Encoding.UTF8, "application/json"));
                        var jsonResponse = responseMessage.Result.Content.ReadAsStringAsync();
                        // Logged before the status check, so failed attempts keep their request
                        // and response text too.
                        fedExAPIOutput.Add("REST-Request-" + i, jsonContent);
                        fedExAPIOutput.Add("REST-Response-" + i, jsonResponse.Result);
                        if (responseMessage.Result.IsSuccessStatusCode)
                        {
                            JObject parsedResponse = JObject.Parse(jsonResponse.Result);
                            // The null-conditional indexers yield null instead of throwing when a
                            // level is missing. Only the first transaction shipment and its first
                            // piece are read, which matches the single line item sent.
                            JToken transactionShipment = parsedResponse["output"]?["transactionShipments"]?[0];
                            string trackingNumber = transactionShipment?["pieceResponses"]?[0]?["trackingNumber"]?.ToString();
                            // TrackingNumber and MasterTrackingId get the same value, which is
                            // null if the response lacked it; the package still counts as shipped.
                            fedexOnlineItems.PackageDetails[i].TrackingNumber = trackingNumber;
                            fedexOnlineItems.PackageDetails[i].MasterTrackingId = trackingNumber;
                            fedexOnlineItems.PackageDetails[i].TrackingIdType = "FEDEX";
                            string encodedShippingLabel = transactionShipment?["pieceResponses"]?[0]?["packageDocuments"]?[0]?["encodedLabel"]?.ToString();
                            if (!string.IsNullOrEmpty(encodedShippingLabel))
                            {
                                // Invalid Base64 throws FormatException, which the outer catch
                                // turns into Failed for the whole call. The file name combines
                                // OrderRef and the tracking number.
                                byte[] decodedBytes = Convert.FromBase64String(encodedShippingLabel);
                                string labelFileName = FileUtility.GenerateLabelFileName(fedexOnlineItems.OrderRef + trackingNumber, "PDF");
                                string message = "";
                                bool isFileWritten = FileUtility.MakeNewFile(labelFileName, decodedBytes, ref message);
                                // If the write fails, the label path and format stay unset and
                                // message is dropped, but processing continues.
                                if (isFileWritten)
                                {
                                    fedexOnlineItems.PackageDetails[i].ShippinglabelPath = labelFileName;
                                    fedexOnlineItems.PackageDetails[i].ShippinglabelFormat = "PDF";
                                }
                            }
                            // The charge is optional: a missing amount leaves ShippingCharge
                            // unchanged, and a value that cannot convert to decimal is swallowed
                            // here.
                            try
                            {

                                JToken shippingCharge = transactionShipment?["shipmentRating"]?["shipmentRateDetails"]?[0]?["totalNetCharge"]?["amount"];
                                if (shippingCharge != null)
                                    fedexOnlineItems.PackageDetails[i].ShippingCharge = shippingCharge.Value<decimal>();
                            }
                            catch { }
                            // Set for each successful package; a later failure overwrites it with
                            // Failed.
                            fedexOnlineItems.ShipStatus = ShipStatus.Success;
                        }
                        else
                        {
                            fedexOnlineItems.ShipStatus = ShipStatus.Failed;
                            // The raw response body becomes the error text.
                            fedexErrorMessage = jsonResponse.Result;
                            return;

                        }

                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception from building, sending, parsing or writing ends the loop, and
                // ex.Message is stored as the error.
                fedexOnlineItems.ShipStatus = ShipStatus.Failed;
                fedexErrorMessage = ex.Message;

            }
        }

    }
}
