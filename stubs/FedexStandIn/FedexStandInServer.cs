// Stand-in for the carrier's servers, for runs and tests on this machine: not the carrier's code.
// It answers the SOAP ship, rate and close services and the REST ship endpoint on HttpListener,
// keeps the shipments it made in memory, and computes every answer from the request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FedexStandIn
{
    public class FedexStandInServer : IDisposable
    {
        static readonly XNamespace SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly string[] TransitTimes = { "ONE_DAY", "TWO_DAYS", "THREE_DAYS", "FOUR_DAYS", "FIVE_DAYS", "SIX_DAYS", "SEVEN_DAYS" };

        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Shipments live only in this dictionary, so stopping the process forgets every shipment
        /// and its closed state, unlike the carrier's servers, which keep them.
        /// </summary>
        readonly Dictionary<string, Shipment> shipments = new Dictionary<string, Shipment>();
        // 12-digit tracking numbers, seeded from the clock so that a later run does not repeat them.
        long lastTrackingNumber = 100000000000 + (long)(DateTime.UtcNow - new DateTime(2000, 1, 1)).TotalMilliseconds % 800000000000;

        /// <summary>
        /// Receives one line per request handled.
        /// </summary>
        public Action<string> Log { get; set; }

        public FedexStandInServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        void Handle(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = context.Request.Url.AbsolutePath;
            int status = 200;
            string outcome, answer, contentType = "text/xml; charset=utf-8";
            try
            {
                if (path.EndsWith("/ship/v1/shipments"))
                {
                    contentType = "application/json";
                    answer = Rest(context.Request.Headers["Authorization"], body, out status);
                    outcome = status.ToString();
                }
                else
                {
                    answer = Soap(body, out outcome);
                }
            }
            catch (Exception exception)
            {
                status = 500;
                contentType = "text/plain";
                answer = outcome = exception.Message;
            }
            Log?.Invoke(DateTime.Now.ToString("HH:mm:ss") + " " + context.Request.HttpMethod + " " + path + " -> " + outcome);
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        string Soap(string body, out string outcome)
        {
            XElement request = XDocument.Parse(body).Root.Element(SoapNs + "Body").Elements().First();
            XNamespace ns = request.Name.Namespace;
            XElement E(string name, params object[] content) => new XElement(ns + name, content);
            string kind = request.Name.LocalName;
            XElement reply = E(kind == "DeleteShipmentRequest" ? "ShipmentReply" : kind.Replace("Request", "Reply"));

            XElement requested = Find(request, "RequestedShipment");
            List<Parcel> parcels = requested?.Elements(ns + "RequestedPackageLineItems").Select(item => new Parcel
            {
                Weight = Number(Value(item, "Weight/Value")),
                Length = Number(Value(item, "Dimensions/Length")),
                Width = Number(Value(item, "Dimensions/Width")),
                Height = Number(Value(item, "Dimensions/Height")),
                Insured = Number(Value(item, "InsuredValue/Amount"))
            }).ToList();
            // Any non-empty key and password pass here, and account and meter numbers are never
            // checked, whereas the carrier rejects credentials that do not belong to a registered
            // account.
            string mistake = string.IsNullOrEmpty(Value(request, "WebAuthenticationDetail/UserCredential/Key")) ? "Authentication failed: the credential key is empty."
                : string.IsNullOrEmpty(Value(request, "WebAuthenticationDetail/UserCredential/Password")) ? "Authentication failed: the credential password is empty."
                : requested == null ? null
                : Mistake(Value(requested, "Recipient/Address/PostalCode"), Value(requested, "Recipient/Address/CountryCode"), parcels);
            string account = Value(request, "ClientDetail/AccountNumber");
            // A later package of a multiple-piece shipment names the master tracking number that
            // the first package's reply gave; without one, the package starts a shipment of its own.
            string master = Value(requested, "MasterTrackingId/TrackingNumber");
            Shipment head = null;
            lock (shipments)
                shipments.TryGetValue(master ?? "", out head);
            if (mistake == null && master != null && (head == null || head.Account != account))
                mistake = "Master tracking number " + master + " was not found for this account.";

            if (mistake == null && kind == "ProcessShipmentRequest")
            {
                string service = Value(requested, "ServiceType");
                string from = Value(requested, "Shipper/Address/PostalCode"), to = Value(requested, "Recipient/Address/PostalCode");
                XElement address = Find(requested, "Recipient/Address");
                List<string> lines = address.Elements(ns + "StreetLines").Select(line => line.Value).Where(line => line != "").ToList();
                lines.Add(string.Join(" ", Value(address, "City"), Value(address, "StateOrProvinceCode"), to, Value(address, "CountryCode")));
                List<Shipment> made = Ship(account, service, from, to, Value(requested, "Recipient/Contact/PersonName"), lines, parcels, master);
                head = head ?? made[0];
                int zone = Zone(from, to);
                // Delivery is a fixed rule of today plus zone minus one days, ignoring weekends
                // and the service asked for, not the carrier's transit schedule.
                DateTime delivery = DateTime.Today.AddDays(zone - 1);
                Func<Shipment, object[]> trackingId = s => new object[] { E("TrackingIdType", s.TrackingIdType), E("TrackingNumber", s.TrackingNumber) };
                reply.Add(E("HighestSeverity", "SUCCESS"), E("CompletedShipmentDetail",
                    E("MasterTrackingId", trackingId(head), E("FormId", head.TrackingNumber.Substring(8))),
                    E("OperationalDetail",
                        E("OriginLocationNumber", Prefix(from).ToString("D3")),
                        E("DestinationLocationNumber", Prefix(to).ToString("D3")),
                        E("DeliveryDate", delivery.ToString("yyyy-MM-dd")),
                        E("DeliveryDay", delivery.DayOfWeek.ToString().Substring(0, 3).ToUpperInvariant()),
                        E("TransitTime", TransitTimes[zone - 2])),
                    E("ShipmentRating", E("ShipmentRateDetails", E("TotalNetCharge", E("Currency", "USD"), E("Amount", made.Sum(s => s.Charge))))),
                    made.Select(s => E("CompletedPackageDetails", E("TrackingIds", trackingId(s)),
                        E("Label", E("ImageType", "PDF"), E("Parts", E("Image", Convert.ToBase64String(s.Label))))))));
            }
            else if (mistake == null && kind == "RateRequest")
            {
                int zone = Zone(Value(requested, "Shipper/Address/PostalCode"), Value(requested, "Recipient/Address/PostalCode"));
                reply.Add(E("HighestSeverity", "SUCCESS"), E("RateReplyDetails", E("ServiceType", Value(requested, "ServiceType")),
                    E("RatedShipmentDetails", E("ShipmentRateDetail", E("TotalNetFedExCharge", E("Currency", "USD"), E("Amount", parcels.Sum(p => Charge(p, zone))))))));
            }
            else if (mistake == null && kind == "DeleteShipmentRequest")
            {
                string number = Value(request, "TrackingId/TrackingNumber"), type = Value(request, "TrackingId/TrackingIdType");
                lock (shipments)
                {
                    Shipment shipment;
                    if (!shipments.TryGetValue(number ?? "", out shipment) || shipment.Account != account || (type != null && type != shipment.TrackingIdType))
                        mistake = "Tracking number " + number + " was not found for this account.";
                    else if (shipment.Closed)
                        mistake = "Tracking number " + number + " is already closed and cannot be deleted.";
                    else
                        foreach (Shipment piece in shipments.Values.Where(s => s.Master == shipment.Master).ToList())
                            shipments.Remove(piece.TrackingNumber);
                }
                if (mistake == null)
                    reply.Add(E("HighestSeverity", "SUCCESS"));
            }
            else if (mistake == null && kind == "GroundCloseRequest")
            {
                string cutoffText = Value(request, "TimeUpToWhichShipmentsAreToBeClosed");
                DateTime cutoff = cutoffText == null ? DateTime.Now : XmlConvert.ToDateTime(cutoffText, XmlDateTimeSerializationMode.Local);
                List<Shipment> closing;
                lock (shipments)
                {
                    closing = shipments.Values.Where(s => !s.Closed && s.Account == account && s.Service == "FEDEX_GROUND" && s.Made <= cutoff).OrderBy(s => s.Made).ToList();
                    closing.ForEach(s => s.Closed = true);
                }
                if (closing.Count == 0)
                    mistake = "No open FEDEX_GROUND shipments to close for account " + account + ".";
                else
                {
                    StringBuilder manifest = new StringBuilder("GROUND CLOSE MANIFEST\r\nAccount: " + account + "\r\nClosed: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n\r\n");
                    manifest.AppendLine(string.Format("{0,-14}{1,-30}{2,10}{3,12}", "Tracking", "Recipient", "Weight LB", "Charge USD"));
                    foreach (Shipment s in closing)
                        manifest.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0,-14}{1,-30}{2,10:0.0}{3,12:0.00}", s.TrackingNumber, s.Recipient, s.Weight, s.Charge));
                    manifest.AppendLine(string.Format(CultureInfo.InvariantCulture, "Total: {0} packages, {1:0.0} LB, {2:0.00} USD", closing.Count, closing.Sum(s => s.Weight), closing.Sum(s => s.Charge)));
                    reply.Add(E("HighestSeverity", "SUCCESS"), E("Manifest",
                        E("FileName", "GroundManifest" + account + DateTime.Now.ToString("yyyyMMddHHmmssfff")),
                        E("File", Convert.ToBase64String(Encoding.ASCII.GetBytes(manifest.ToString())))));
                }
            }
            if (mistake != null)
                reply.Add(E("HighestSeverity", "ERROR"), E("Notifications", E("Severity", "ERROR"), E("Message", mistake)));
            outcome = kind + " " + reply.Element(ns + "HighestSeverity").Value + (mistake == null ? "" : ": " + mistake);
            return new XElement(SoapNs + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SoapNs), new XElement(SoapNs + "Body", reply)).ToString();
        }

        string Rest(string authorization, string body, out int status)
        {
            // Any non-empty bearer token is accepted without verification, whereas the carrier's
            // REST API accepts only unexpired tokens it issued itself.
            if (authorization == null || !authorization.StartsWith("Bearer ") || authorization.Substring(7).Trim() == "")
            {
                status = 401;
                return Errors("NOT.AUTHORIZED.ERROR", "A bearer access token is required.");
            }
            JObject payload = JObject.Parse(body);
            JToken requested = payload["requestedShipment"];
            JToken recipient = requested?["recipients"]?[0];
            List<Parcel> parcels = (requested?["requestedPackageLineItems"] ?? new JArray()).Select(item => new Parcel
            {
                Weight = (decimal?)item["weight"]?["value"] ?? 0,
                Length = (decimal?)item["dimensions"]?["length"] ?? 0,
                Width = (decimal?)item["dimensions"]?["width"] ?? 0,
                Height = (decimal?)item["dimensions"]?["height"] ?? 0,
                Insured = (decimal?)item["insuredValue"]?["amount"] ?? 0
            }).ToList();
            JToken address = recipient?["address"];
            string to = (string)address?["postalCode"];
            string mistake = Mistake(to, (string)address?["countryCode"], parcels);
            if (mistake != null)
            {
                status = 400;
                return Errors("SHIPMENT.VALIDATION.ERROR", mistake);
            }
            string service = (string)requested["serviceType"];
            List<string> lines = (address["streetLines"] ?? new JArray()).Select(line => (string)line).ToList();
            lines.Add(string.Join(" ", (string)address["city"], (string)address["stateOrProvinceCode"], to, (string)address["countryCode"]));
            List<Shipment> made = Ship((string)payload["accountNumber"]?["value"], service, (string)requested["shipper"]?["address"]?["postalCode"], to, (string)recipient["contact"]?["personName"], lines, parcels);
            status = 200;
            return JsonConvert.SerializeObject(new
            {
                output = new
                {
                    transactionShipments = new[]
                    {
                        new
                        {
                            serviceType = service,
                            masterTrackingNumber = made[0].TrackingNumber,
                            pieceResponses = made.Select(s => new
                            {
                                trackingNumber = s.TrackingNumber,
                                packageDocuments = new[] { new { contentType = "LABEL", docType = "PDF", encodedLabel = Convert.ToBase64String(s.Label) } }
                            }),
                            shipmentRating = new { shipmentRateDetails = new[] { new { totalNetCharge = new { currency = "USD", amount = made.Sum(s => s.Charge) } } } }
                        }
                    }
                }
            });
        }

        static string Errors(string code, string message)
        {
            return JsonConvert.SerializeObject(new { errors = new[] { new { code = code, message = message } } });
        }

        /// <summary>
        /// The request mistakes that both the SOAP and the REST services refuse.
        /// </summary>
        static string Mistake(string postalCode, string countryCode, List<Parcel> parcels)
        {
            if (string.IsNullOrEmpty(postalCode))
                return "Recipient postal code is missing.";
            if (string.IsNullOrEmpty(countryCode))
                return "Recipient country code is missing.";
            int light = parcels.FindIndex(p => p.Weight <= 0);
            return light < 0 ? null : "Package " + (light + 1) + " weight must be greater than 0.";
        }

        /// <summary>
        /// Makes one package with its own tracking number, charge and label for each parcel, under
        /// the master tracking number given or else under the first new package's.
        /// </summary>
        List<Shipment> Ship(string account, string service, string fromPostalCode, string toPostalCode, string recipient, List<string> addressLines, List<Parcel> parcels, string master = null)
        {
            int zone = Zone(fromPostalCode, toPostalCode);
            List<Shipment> made = parcels.Select(parcel =>
            {
                // Tracking numbers come from a local counter, so the carrier's tracking system
                // never knows them.
                string number = Interlocked.Increment(ref lastTrackingNumber).ToString();
                master = master ?? number;
                List<string> label = new List<string> { service, "TRACKING #: " + number, "", "SHIP TO: " + recipient };
                label.AddRange(addressLines);
                label.Add("");
                label.Add("WEIGHT: " + parcel.Weight.ToString(CultureInfo.InvariantCulture) + " LB");
                return new Shipment
                {
                    TrackingNumber = number, Master = master, Account = account, Service = service, Recipient = recipient,
                    Weight = parcel.Weight, Charge = Charge(parcel, zone), Made = DateTime.Now, Label = Pdf(label)
                };
            }).ToList();
            lock (shipments)
                made.ForEach(s => shipments[s.TrackingNumber] = s);
            return made;
        }

        /// <summary>
        /// The one charge rule of the rate and ship answers: billable pounds (the larger of the
        /// weight and L x W x H / 139, rounded up) priced by zone, plus insurance above 100 USD.
        /// </summary>
        static decimal Charge(Parcel parcel, int zone)
        {
            // Charges come from this fixed formula, not the carrier's rate tables, so amounts
            // match real quotes only by chance.
            decimal billable = Math.Ceiling(Math.Max(parcel.Weight, parcel.Length * parcel.Width * parcel.Height / 139m));
            decimal insurance = parcel.Insured > 100 ? Math.Ceiling((parcel.Insured - 100) / 100) * 1.05m : 0;
            return Math.Round(8.75m + billable * (0.55m + 0.35m * zone) + insurance, 2);
        }

        /// <summary>
        /// Zone 2 to 8, from the distance between the first three digits of the postal codes.
        /// </summary>
        static int Zone(string fromPostalCode, string toPostalCode)
        {
            return Math.Min(8, 2 + Math.Abs(Prefix(fromPostalCode) - Prefix(toPostalCode)) / 100);
        }

        static int Prefix(string postalCode)
        {
            string digits = new string((postalCode ?? "").Where(char.IsDigit).Take(3).ToArray());
            return digits == "" ? 0 : int.Parse(digits.PadRight(3, '0'));
        }

        /// <summary>
        /// A one-page 4 x 6 inch PDF showing the lines in Helvetica.
        /// </summary>
        static byte[] Pdf(List<string> lines)
        {
            // Labels are a single page of plain text with no barcode, unlike the carrier's labels,
            // which carry scannable barcodes.
            StringBuilder text = new StringBuilder("BT /F1 13 Tf 20 410 Td 18 TL\n");
            foreach (string line in lines)
                text.Append("(" + (line ?? "").Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '\n");
            text.Append("ET");
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 288 432] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream"
            };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            StringBuilder xref = new StringBuilder("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            for (int i = 0; i < objects.Length; i++)
            {
                xref.Append(pdf.Length.ToString("D10") + " 00000 n \n");
                pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            pdf.Append(xref + "trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + pdf.Length + "\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        static XElement Find(XElement element, string path)
        {
            foreach (string name in path.Split('/'))
                element = element?.Elements().FirstOrDefault(child => child.Name.LocalName == name);
            return element;
        }

        static string Value(XElement element, string path)
        {
            return Find(element, path)?.Value;
        }

        static decimal Number(string text)
        {
            decimal number;
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out number) ? number : 0;
        }

        class Parcel
        {
            public decimal Weight, Length, Width, Height, Insured;
        }

        class Shipment
        {
            public string TrackingNumber, Master, Account, Service, Recipient;
            public decimal Weight, Charge;
            public DateTime Made;
            public bool Closed;
            public byte[] Label;
            public string TrackingIdType => (Service ?? "").Contains("GROUND") ? "GROUND" : "FEDEX";
        }
    }
}
