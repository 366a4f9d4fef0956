/*
 * Command-line driver that reads a shipment model from a JSON file, runs one carrier job on it and
 * prints what comes back. The first argument picks the job and the second is the JSON path. An
 * optional third argument goes to the rest job as an access token and to the void job as a
 * tracking number. Every job shares one log dictionary and one error string by ref. After the
 * switch, ShipStatus is read back from the same items object for rate, ship and rest, and
 * PackageDetails for ship and rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FedexOnlineServiceHelper;
using Newtonsoft.Json;

namespace FedexExample
{
    /// <summary>
    /// Runs one job of the library on a shipment read from a JSON file and prints what it returns.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Fewer than two arguments, like an unknown job below, ends with exit code 2, and in
            // this case before any file is read.
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: FedexExample.exe <rate|ship|rest|void|close> <shipment.json> [access token | tracking number]");
                return 2;
            }
            FedexOnlineItemsModel items = JsonConvert.DeserializeObject<FedexOnlineItemsModel>(File.ReadAllText(args[1]));
            string argument = args.Length > 2 ? args[2] : null;
            Dictionary<string, string> log = new Dictionary<string, string>();
            string error = string.Empty;
            object result = null;
            switch (args[0])
            {
                case "rate":
                    result = new FedexOnlineRateService().GetRates(items, ref log, ref error);
                    break;
                case "ship":
                    // ship and rest return nothing here, so result stays null and Result prints
                    // empty; their outcome is printed from error, items and log.
                    new FedexOnlineService().GenerateLabel(items, ref log, ref error);
                    break;
                case "rest":
                    new FedexLabelRestAPIService().GenerateLabelRest(items, argument, ref log, ref error);
                    break;
                case "void":
                    // VoidShipment and CloseTheDay take error before log, the reverse of the order
                    // in the other three calls.
                    result = new FedexOnlineService().VoidShipment(items, argument, ref error, ref log);
                    break;
                case "close":
                    FedexOnlineItemsModel closed = new FedexOnlineService().CloseTheDay(items, ref error, ref log);
                    result = "CloserAvailable " + closed.CloserAvailable + ", CloserFormPath " + closed.CloserFormPath;
                    break;
                default:
                    Console.WriteLine("Unknown job: " + args[0]);
                    return 2;
            }
            Console.WriteLine("Result: " + result);
            Console.WriteLine("Error: " + error);
            if (args[0] == "rate" || args[0] == "ship" || args[0] == "rest")
            {
                Console.WriteLine("ShipStatus: " + items.ShipStatus);
            }
            if (args[0] == "ship" || args[0] == "rest")
            {
                foreach (PackageDetails package in items.PackageDetails)
                {
                    Console.WriteLine("Package: tracking " + package.TrackingNumber + " (" + package.TrackingIdType + "), charge " + package.ShippingCharge
                        + ", label " + package.ShippinglabelPath + ", master " + package.MasterTrackingId + ", delivery " + package.DeliveryDate + " " + package.DeliveryDay);
                }
            }
            Console.WriteLine("Log keys: " + string.Join(", ", log.Keys));
            // Exit code is 0 whenever a known job ran, even if error was filled.
            return 0;
        }
    }
}
