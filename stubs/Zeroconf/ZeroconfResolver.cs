/*
 * Stand-in for the Zeroconf library, which the package registry here does not serve. It holds only
 * what ConfigApp calls: ZeroconfResolver.ResolveAsync(protocol, scanTime) and IZeroconfHost.IPAddress.
 * The browsing is real mDNS through Makaretu.Dns.Multicast: it sends the PTR query for the protocol,
 * collects answers for scanTime, and follows PTR -> SRV -> A to each host's IPv4 address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace Zeroconf
{
    public interface IZeroconfHost
    {
        string IPAddress { get; }
    }

    internal class ZeroconfHost : IZeroconfHost
    {
        public string IPAddress { get; set; }
    }

    public static class ZeroconfResolver
    {
        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol, TimeSpan scanTime)
        {
            List<ResourceRecord> records = new List<ResourceRecord>();
            // Every interface is kept: the default filter leaves loopback out while any other is up.
            using (MulticastService mdns = new MulticastService(nics => nics))
            {
                DomainName service = new DomainName(protocol);
                HashSet<DomainName> asked = new HashSet<DomainName>();
                mdns.AnswerReceived += (sender, e) =>
                {
                    lock (records)
                    {
                        records.AddRange(e.Message.Answers.Concat(e.Message.AdditionalRecords));
                        // Ask once for each SRV and A record that no responder has sent yet.
                        foreach (PTRRecord ptr in records.OfType<PTRRecord>().Where(r => r.Name == service).ToList())
                        {
                            SRVRecord srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == ptr.DomainName);
                            if (srv == null && asked.Add(ptr.DomainName))
                            {
                                mdns.SendQuery(ptr.DomainName, type: DnsType.SRV);
                            }
                            else if (srv != null && !records.OfType<ARecord>().Any(r => r.Name == srv.Target) && asked.Add(srv.Target))
                            {
                                mdns.SendQuery(srv.Target, type: DnsType.A);
                            }
                        }
                    }
                };
                mdns.Start();
                mdns.SendQuery(protocol, type: DnsType.PTR);
                await Task.Delay(scanTime);
                mdns.Stop();
            }

            List<IZeroconfHost> hosts = new List<IZeroconfHost>();
            foreach (PTRRecord ptr in records.OfType<PTRRecord>().Where(r => r.Name == new DomainName(protocol)).GroupBy(r => r.DomainName).Select(g => g.First()))
            {
                SRVRecord srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == ptr.DomainName);
                ARecord address = srv == null ? null : records.OfType<ARecord>()
                    .FirstOrDefault(r => r.Name == srv.Target && r.Address.AddressFamily == AddressFamily.InterNetwork);
                if (address != null)
                {
                    hosts.Add(new ZeroconfHost { IPAddress = address.Address.ToString() });
                }
            }
            return hosts;
        }
    }
}
