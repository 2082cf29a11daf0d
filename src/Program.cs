/*
 * Scans the local network over multicast DNS for four service types for three seconds, then prints
 * a summary of what answered. Discovery events are handled by UpdateDeviceList, which turns each
 * response into a DiscoveredDevice stored in a dictionary keyed by instance name. Meanwhile the
 * main thread redraws a progress view, and lockObject guards the dictionary between the two. The
 * event is attached before the service starts and the queries are sent after it starts.
 */
using Makaretu.Dns;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace BB_mSearch
{
    /// <summary>
    /// Holds one service instance as parsed from a single discovery message. Device, Role and
    /// Version stay null when the message carried no TXT record.
    /// </summary>
    public class DiscoveredDevice
    {
        public string Name { get; set; }
        public string IP { get; set; }
        public int Port { get; set; }
        public string Device { get; set; }
        public string Role { get; set; }
        public string Version { get; set; }
        public DateTime LastSeen { get; set; }
    }

    class Program
    {
        /// <summary>
        /// Keying by full instance name means a repeated announcement replaces the earlier entry
        /// instead of adding a second one.
        /// </summary>
        static Dictionary<string, DiscoveredDevice> devices = new Dictionary<string, DiscoveredDevice>();
        static readonly object lockObject = new object();

        static void Main(string[] args)
        {
            Console.Title = "LORNEREX mSearch - Scan Express";

            using (var mdns = new MulticastService())
            using (var sd = new ServiceDiscovery(mdns))
            {
                // Attached before any query is sent, so answers to those queries reach the
                // handler.
                sd.ServiceInstanceDiscovered += (sender, e) => UpdateDeviceList(e);

                mdns.Start();

                Console.WriteLine(" Lancement du scan réseau (durée : 3 secondes)...");

                // Requêtes des services
                string[] services = { "_http._tcp", "_ssh._tcp", "_sftp-ssh._tcp", "_osc._udp" };
                foreach (var service in services)
                {
                    Console.WriteLine($" Recherche des services de type {service}...");
                    // Only sends the query. Results arrive later through
                    // ServiceInstanceDiscovered.
                    sd.QueryServiceInstances(service);
                }

                Stopwatch sw = Stopwatch.StartNew();
                // The fixed 3000 ms window with a 200 ms pause gives about 15 redraws.
                while (sw.ElapsedMilliseconds < 3000)
                {
                    DrawUI(sw.ElapsedMilliseconds);
                    Thread.Sleep(200);
                }

                sw.Stop();
                mdns.Stop();
                RenderFinalResult();
            }
        }

        static void UpdateDeviceList(ServiceInstanceDiscoveryEventArgs e)
        {
            // Answers and additional records are merged because address and SRV data may come in
            // either section.
            var allRecords = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
            // Takes the first IPv4 address. An IPv6-only reply leaves ip null, which becomes the
            // placeholder text below.
            string ip = allRecords.OfType<AddressRecord>().FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();
            // Port is 0 when the message has no SRV record.
            ushort port = allRecords.OfType<SRVRecord>().FirstOrDefault()?.Port ?? 0;

            var txt = allRecords.OfType<TXTRecord>().FirstOrDefault();
            var device = new DiscoveredDevice
            {
                Name = e.ServiceInstanceName.ToString(),
                IP = ip ?? "Recherche IP...",
                Port = port,
                LastSeen = DateTime.Now
            };

            if (txt != null)
            {
                device.Device = GetTxtValue(txt, "device");
                device.Role = GetTxtValue(txt, "role");
                device.Version = GetTxtValue(txt, "version");
            }

            lock (lockObject)
            {
                devices[device.Name] = device;
            }
        }

        static string GetTxtValue(TXTRecord record, string key)
        {
            // Matching on key plus '=' keeps "role" from matching "roles=x", and the comparison
            // ignores case, so "Role=a" matches.
            string value = record.Strings.FirstOrDefault(s => s.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
            // The value is all that follows the first '=' (RFC 6763, 6.4), so "version=a=b" yields
            // "a=b". A missing key gives "N/A".
            return value?.Contains("=") == true ? value.Split('=', 2)[1] : "N/A";
        }

        static void DrawUI(long elapsedMs)
        {
            // Rows 0-4 hold the start-up messages; redrawing from row 5 overwrites the previous
            // frame in place instead of scrolling. Old rows are never cleared, so a shorter frame
            // leaves stale text below it.
            Console.SetCursorPosition(0, 5);
            Console.WriteLine($" Temps écoulé : {(elapsedMs / 1000.0):F1}s / 3.0s");
            Console.WriteLine($" Appareils trouvés : {devices.Count}");
            Console.WriteLine(new string('-', 40));

            lock (lockObject)
            {
                // Sorted by name but printed by IP only, so two instances on one host show
                // identical lines.
                foreach (var d in devices.Values.OrderBy(x => x.Name))
                {
                    Console.WriteLine($" -> ({d.IP})");
                }
            }
        }

        static void RenderFinalResult()
        {
            Console.Clear();
            Console.WriteLine("====================================================");
            Console.WriteLine("             BILAN DU SCAN RÉSEAU");
            Console.WriteLine("====================================================");

            if (devices.Count == 0)
            {
                Console.WriteLine(" Aucun appareil n'a été trouvé.");
            }
            else
            {
                foreach (var d in devices.Values.OrderBy(x => x.Name))
                {
                    // Only names containing this marker get a detail block. With three devices of
                    // which one matches, one block prints, followed by "Total : 3".
                    if (d.Name.Contains("AquaMindDev"))
                    {
                        Console.WriteLine($"  ADRESSE  : {d.IP}:{d.Port}");
                        Console.WriteLine("  Device   : " + d.Device);
                        Console.WriteLine("  INFOS    : Role=" + d.Role + ", Ver=" + d.Version);
                        Console.WriteLine(new string('-', 30));
                    }
                }
                Console.WriteLine($" Total : {devices.Count} appareil(s).");
            }
            Console.WriteLine("\nAppuyez sur une touche pour quitter...");
            // Blocks until a key is pressed so the summary stays visible before the program exits.
            Console.ReadKey();
        }
    }
}
