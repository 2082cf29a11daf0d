// Stand-in for the devices of a real network, for trying and testing the scanner on this machine.
// It announces over real mDNS the instances given as arguments, each one
// "name,_service._proto,port[,key=value...][,address...]" (without addresses, those of this
// host), and answers queries until it is stopped.
using Makaretu.Dns;
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace DeviceStandIn
{
    class Program
    {
        static void Main(string[] args)
        {
            var mdns = new MulticastService();
            var sd = new ServiceDiscovery(mdns);
            foreach (var arg in args)
            {
                var parts = arg.Split(',');
                var addresses = parts.Skip(3).Where(p => !p.Contains('=')).Select(IPAddress.Parse).ToList();
                var profile = new ServiceProfile(parts[0], parts[1], ushort.Parse(parts[2]), addresses.Count > 0 ? addresses : null);
                foreach (var txt in parts.Skip(3).Where(p => p.Contains('=')).Select(p => p.Split('=', 2)))
                {
                    profile.AddProperty(txt[0], txt[1]);
                }
                sd.Advertise(profile);
            }
            mdns.Start();
            Console.WriteLine($"{args.Length} instance(s) annoncée(s)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
