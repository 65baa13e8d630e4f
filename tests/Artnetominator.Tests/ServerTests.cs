/*
 * Checks how the server files ArtDmx packets and what its update tick derives from them: data and
 * histories, rates and activity, sequence gaps, several senders, net and subnet filtering, ArtSync
 * and malformed packets. Sync is enough where only received data is read; Tick is used where the
 * tick sets the value.
 */
using System.Linq;
using System.Net.Sockets;
using LE2.Model.Artnet;
using Xunit;

public class ServerTests
{
    [Fact]
    public void DmxLandsInItsUniverseAndHistories()
    {
        using (Harness h = new Harness().Start())
        {
            // Subnet 0, universe 3, channels 0 to 2; channel 3 keeps 0, and channel 1's history
            // holds 20 while channel 0's, which got 10, does not.
            h.Send(Harness.Dmx(0x03, 0, 10, 20, 30));
            h.Sync();

            ArtnetServer.UniverseStats stats = h.Server.getUniverseStats(3);
            Assert.Equal(new byte[] { 10, 20, 30, 0 }, stats.data.Take(4));
            Assert.Contains((byte)20, stats.histories[1].History);
            Assert.DoesNotContain((byte)20, stats.histories[0].History);
            ArtnetServer.ArtnetServerNode sender = Assert.Single(h.Server.ServerNodes);
            Assert.Equal("127.0.0.1", sender.ip);
            Assert.Equal(ArtnetServer.ArtnetServerNode.UNKNOWNNAME, sender.longName);
        }
    }

    [Fact]
    public void TickSetsRatesPerUniverseSubnetAndNodeUniverse()
    {
        using (Harness h = new Harness().Start())
        {
            // Five packets arrive in one tick; the rates are only held between 1 and 5 per second,
            // not fixed at 5.
            for (int i = 0; i < 5; ++i)
            {
                h.Send(Harness.Dmx(0x02, 0, 1));
            }
            h.Tick();

            ArtnetServer.UniverseStats universe = h.Server.getUniverseStats(2);
            Assert.True(universe.isActive);
            Assert.InRange(universe.packetsPerSecond, 1u, 5u);
            Assert.False(h.Server.getUniverseStats(3).isActive);
            Assert.True(h.Server.getSubnetStats(0).isActive);
            Assert.InRange(h.Server.getSubnetStats(0).packetsPerSecond, 1u, 5u);
            Assert.False(h.Server.getSubnetStats(1).isActive);
            ArtnetServer.UniverseStats nodeUniverse = Assert.Single(h.Server.ServerNodes).universeActivities[2];
            Assert.True(nodeUniverse.isActive);
            Assert.InRange(nodeUniverse.packetsPerSecond, 1u, 5u);

            // A tick with no traffic clears activity and brings the subnet rate to 0.
            h.Tick();
            Assert.False(h.Server.getUniverseStats(2).isActive);
            Assert.Equal(0u, h.Server.getSubnetStats(0).packetsPerSecond);
        }
    }

    [Fact]
    public void SequenceErrorNeedsMoreThanTwoGapsInATickAndSkipsZero()
    {
        using (Harness h = new Harness().Start())
        {
            // Universe 1 skips a number three times, 1-3-5-7, which is an error; universe 2 skips
            // twice, which is not. Universe 3 jumps by four three times but, with a 0 sent between
            // jumps, shows no error.
            foreach (byte sequence in new byte[] { 1, 3, 5, 7 })
            {
                h.Send(Harness.Dmx(0x01, sequence, 1));
            }
            foreach (byte sequence in new byte[] { 1, 3, 5 })
            {
                h.Send(Harness.Dmx(0x02, sequence, 1));
            }
            foreach (byte sequence in new byte[] { 5, 0, 9, 0, 13, 0, 17 })
            {
                h.Send(Harness.Dmx(0x03, sequence, 1));
            }
            h.Tick();

            Assert.True(h.Server.getUniverseStats(1).sequenceError);
            Assert.False(h.Server.getUniverseStats(2).sequenceError);
            Assert.False(h.Server.getUniverseStats(3).sequenceError);
        }
    }

    [Fact]
    public void SecondSenderCountsOnlyOnAUniverseActiveBefore()
    {
        using (Harness h = new Harness().Start())
        using (UdpClient other = Harness.Sender("127.0.0.2"))
        {
            // Universe 5 was not active before the first tick, so a second sender there does not
            // count; universe 4 was, so the second sender's packet in the next tick does.
            h.Send(Harness.Dmx(0x04, 0, 1));
            h.Send(Harness.Dmx(0x05, 0, 1));
            h.Send(Harness.Dmx(0x05, 0, 2), other);
            h.Tick();
            Assert.False(h.Server.getUniverseStats(5).hasMultipleSenders);

            h.Send(Harness.Dmx(0x04, 0, 2), other);
            h.Tick();
            Assert.True(h.Server.getUniverseStats(4).hasMultipleSenders);
        }
    }

    [Fact]
    public void OtherNetsAreIgnoredAndOtherSubnetsCountForThemselves()
    {
        using (Harness h = new Harness().Start())
        {
            // Byte 15 is the net, as in Harness.Marker, so net 0 drops this packet; 0x20, subnet 2
            // universe 0, makes subnet 2 active but leaves input subnet 0 alone.
            byte[] net1 = Harness.Dmx(0x00, 0, 9);
            net1[15] = 1;
            h.Send(net1);
            h.Send(Harness.Dmx(0x20, 0, 8));
            h.Tick();

            Assert.Equal(0, h.Server.getUniverseStats(0).data[0]);
            Assert.False(h.Server.getUniverseStats(0).isActive);
            Assert.False(h.Server.getSubnetStats(0).isActive);
            Assert.True(h.Server.getSubnetStats(2).isActive);

            h.Server.Net = 1;
            h.Send(net1);
            h.Sync();
            Assert.Equal(9, h.Server.getUniverseStats(0).data[0]);
        }
    }

    [Fact]
    public void ChangingInputSubnetClearsDataAndHistories()
    {
        using (Harness h = new Harness().Start())
        {
            h.Send(Harness.Dmx(0x00, 0, 9));
            h.Sync();
            ArtnetServer.UniverseStats stats = h.Server.getUniverseStats(0);
            Assert.Equal(9, stats.data[0]);

            // The change clears data and histories at once, with no Sync. The stats object held
            // from before then takes subnet 2: 0x00 is ignored and 0x20 puts 7 in channel 0.
            h.Server.InputSubnet = 2;
            Assert.Equal(0, stats.data[0]);
            Assert.DoesNotContain((byte)9, stats.histories[0].History);

            h.Send(Harness.Dmx(0x00, 0, 9));
            h.Send(Harness.Dmx(0x20, 0, 7));
            h.Sync();
            Assert.Equal(7, stats.data[0]);
        }
    }

    [Fact]
    public void ArtSyncIsSeenPerTickAndConflictsAcrossEndpoints()
    {
        using (Harness h = new Harness().Start())
        using (UdpClient other = Harness.Sender("127.0.0.2"))
        {
            byte[] sync = Harness.Packet(0x5200, 14);
            // ArtSync from two endpoints in one tick is a conflict. The idle tick after clears
            // IsReceivedArtSync, and a lone ArtSync from one endpoint shows no conflict.
            h.Send(sync);
            h.Send(sync, other);
            h.Tick();
            Assert.True(h.Server.IsReceivedArtSync);
            Assert.True(h.Server.ArtSyncConflict);

            h.Tick();
            Assert.False(h.Server.IsReceivedArtSync);

            h.Send(sync, other);
            h.Sync();
            Assert.False(h.Server.ArtSyncConflict);
        }
    }

    [Fact]
    public void UntaggedPacketsAndEmptyDmxAreIgnoredWithoutError()
    {
        using (Harness h = new Harness().Start())
        {
            byte[] untagged = Harness.Dmx(0x00, 0, 9);
            untagged[0] = (byte)'X';
            // Each of these packets gets 300 ms to record an error, with the status text as the
            // failure message; neither changes data nor adds a node.
            foreach (byte[] packet in new[] { untagged, Harness.Packet(0x5000, ArtnetServer.ARTNET_HEADER_LENGTH) })
            {
                h.Send(packet);
                Assert.False(Harness.WaitFor(() => h.Server.Status.HasErrors, false, 300), h.Server.Status.ToString());
            }
            h.Sync();

            Assert.Equal(0, h.Server.getUniverseStats(0).data[0]);
            Assert.Empty(h.Server.ServerNodes);
        }
    }
}
