/*
 * Checks how the server is set up: the adapter scan, which adapter start picks, port changes and a
 * port held elsewhere, saved preferences and the header for sent DMX. Tests that need traffic use
 * Harness; the others build an ArtnetServer directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using LE.Model;
using LE2.Model;
using LE2.Model.Artnet;
using Xunit;

public class SetupTests
{
    [Fact]
    public void ScanListsTheLocalOnlyEntryFirstAndEachBroadcastAddress()
    {
        NetworkAdapterManager manager = new NetworkAdapterManager();
        List<NetworkAdapter> announced = null;
        manager.AdaptersChange += adapters => announced = adapters;
        manager.scanForAdapters();

        List<NetworkAdapter> listed = manager.NetworkAdapters;
        // The loopback adapter comes first, and the list sent with AdaptersChange matches
        // NetworkAdapters element by element.
        Assert.Same(manager.LoopbackAdapter, listed[0]);
        Assert.Equal(listed, announced);
        foreach (NetworkAdapter adapter in listed)
        {
            string broadcast = string.Join(".", adapter.ipBytes.Select((b, i) => (byte)(b | ~adapter.maskBytes[i])));
            Assert.Equal(broadcast, adapter.broadcastIp);
        }
    }

    [Fact]
    public void StartWithNoAdapterRecordsAnError()
    {
        ArtnetServer server = new ArtnetServer();
        server.start(new List<NetworkAdapter>());
        Assert.StartsWith("No network adapter found.", server.Status.ToString());
    }

    [Fact]
    public void StartPassesOverAnAdapterWithoutMacForOneOnNet2()
    {
        // With loopback listed first and a tunnel adapter with an empty mac, start still picks the
        // adapter on 2.0.0.1.
        NetworkAdapter tunnel = new NetworkAdapter { mac = "", ip = "10.0.0.1", ipBytes = new byte[] { 10, 0, 0, 1 }, type = NetworkInterfaceType.Tunnel };
        NetworkAdapter artnet = new NetworkAdapter { mac = "02AB", ip = "2.0.0.1", ipBytes = new byte[] { 2, 0, 0, 1 }, type = NetworkInterfaceType.Ethernet };
        ArtnetServer server = new ArtnetServer();
        server.start(new List<NetworkAdapter> { new NetworkAdapterManager().LoopbackAdapter, tunnel, artnet });
        Assert.Same(artnet, server.CurNetworkAdapter);
        server.stop();
    }

    [Fact]
    public void ChangingPortListensOnTheNewPort()
    {
        using (Harness h = new Harness().Start())
        {
            // The new socket may not be bound yet, so the packet is resent until channel 0 shows
            // it.
            h.Server.Port = Harness.NextPort();
            h.SendUntil(Harness.Dmx(0x00, 0, 5), () => h.Server.getUniverseStats(0).data[0] == 5);
            Assert.False(h.Server.Status.HasErrors);
        }
    }

    [Fact]
    public void PortHeldExclusivelyRecordsPortAlreadyInUse()
    {
        using (Harness h = new Harness())
        using (UdpClient holder = new UdpClient())
        {
            // The port is held exclusively before start, and the test waits up to five seconds for
            // the error to be recorded.
            holder.ExclusiveAddressUse = true;
            holder.Client.Bind(new IPEndPoint(IPAddress.Loopback, h.Server.Port));
            h.Server.start(new List<NetworkAdapter> { h.Manager.NetworkAdapters[0] });
            Assert.True(Harness.WaitFor(() => h.Server.Status.HasErrors, false));
            Assert.StartsWith("Port already in use.", h.Server.Status.ToString());
        }
    }

    [Fact]
    public void SavePreferencesWritesSubnetsAdapterAndPort()
    {
        using (Harness h = new Harness().Start())
        {
            h.Server.InputSubnet = 3;
            h.Server.OutputSubnet = 4;
            XmlDocument document = new XmlDocument();
            XmlNode node = document.AppendChild(document.CreateElement("artnet"));
            // Each value goes into a child element; the adapter is written as its mac, here the
            // loopback one that Harness started on.
            h.Server.savePreferences(node);

            Assert.Equal("3", node["inputSubnet"].InnerText);
            Assert.Equal("4", node["outputSubnet"].InnerText);
            Assert.Equal(h.Manager.LoopbackAdapter.mac, node["networkAdapter"].InnerText);
            Assert.Equal(h.Server.Port.ToString(), node["port"].InnerText);
        }
    }

    [Fact]
    public void OutputHeaderIsAnArtDmxHeaderFor512Channels()
    {
        byte[] header = new ArtnetServer().generateOutputHeader();
        Assert.Equal(ArtnetServer.ARTNET_HEADER_LENGTH, header.Length);
        Assert.Equal(ArtnetServer.ARTNET_TAG, Encoding.ASCII.GetString(header, 0, 8));
        // After the tag come opcode 0x5000 low byte first, then protocol version 14 high byte
        // first. Sequence, physical, subnet/universe and net are all 0, then the length 0x0200,
        // 512, high byte first.
        Assert.Equal(new byte[] { 0x00, 0x50, 0, 14, 0, 0, 0, 0, 0x02, 0x00 }, header.Skip(8));
    }
}
