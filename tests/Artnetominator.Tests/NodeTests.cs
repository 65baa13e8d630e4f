/*
 * Checks how the server answers polls and keeps its list of Art-Net nodes. Each test starts a
 * Harness server and sends from loopback addresses of its own, so each address becomes a separate
 * node. It then calls Sync before reading the node list, or Tick where the result comes from the
 * update tick. A Listener bound beside the server's socket catches what the server broadcasts.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using LE2.Model.Artnet;
using Xunit;

public class NodeTests
{
    [Fact]
    public void ArtPollIsAnsweredWithABroadcastReply()
    {
        using (Harness h = new Harness().Start())
        using (UdpClient listener = Harness.Listener(h.Server.Port))
        {
            // A bare 14-byte ArtPoll; with no DMX yet the reply lists no ports, so offset 173
            // holds 0.
            h.Send(Harness.Packet(0x2000, 14));

            byte[] reply = Harness.Receive(listener, 0x2100);
            Assert.Equal(239, reply.Length);
            Assert.Equal("ArtNetominator", Harness.Text(reply, 26));
            Assert.Equal("ArtNetominator is watching you.", Harness.Text(reply, 44));
            Assert.Equal("Input subnet: 0 Output subnet: 0.", Harness.Text(reply, 108));
            Assert.Equal(0, reply[173]);

            // A universe with traffic in the last tick is announced as a subscribed port.
            h.Send(Harness.Dmx(0x03, 0, 1));
            // Tick, not Sync: a port is announced only once an update tick has counted universe 3
            // active, and then 0x03 is both its input and its output.
            h.Tick();
            h.Send(Harness.Packet(0x2000, 14));
            reply = Harness.Receive(listener, 0x2100);
            Assert.Equal(1, reply[173]);
            Assert.Equal(0x03, reply[186]);
            Assert.Equal(0x03, reply[190]);
        }
    }

    [Fact]
    public void PollReplyListsANodeAndAChangedMappingIsReported()
    {
        using (Harness h = new Harness().Start())
        using (UdpClient sender = Harness.Sender("127.0.0.2"))
        {
            // The queues record each node the events pass, so the test can check how often each
            // event fired and with which node.
            ConcurrentQueue<ArtnetServer.ArtnetServerNode> detected = new ConcurrentQueue<ArtnetServer.ArtnetServerNode>();
            ConcurrentQueue<ArtnetServer.ArtnetServerNode> changed = new ConcurrentQueue<ArtnetServer.ArtnetServerNode>();
            h.Server.ArtnetNodeDetected += detected.Enqueue;
            h.Server.ArtnetNodeChange += changed.Enqueue;
            // The second port's output differs from its input, so it is not subscribed.
            byte[] reply = Harness.PollReply("Dimmer", "Dimmer rack", "All fine", 0x12, 0x13);
            // Offset 191 is the second port's output, now 0x14 against input 0x13, so only the
            // first port, 0x12, counts, shown as "1:2".
            reply[191] = 0x14;
            h.Send(reply, sender);
            h.Sync();

            ArtnetServer.ArtnetServerNode node = Assert.Single(h.Server.ServerNodes);
            Assert.Equal("127.0.0.2", node.ip);
            Assert.Equal("Dimmer", node.shortName);
            Assert.Equal("Dimmer rack", node.longName);
            Assert.Equal("All fine", node.report);
            // The sender's socket has an ephemeral port, yet the node gets the default Art-Net
            // port.
            Assert.Equal(ArtnetServer.DEFAULT_ARTNET_PORT, node.port);
            Assert.Equal("1:2", node.formatInputString());
            Assert.Same(node, Assert.Single(detected));
            Assert.Empty(changed);

            // A second reply from the same address updates the node found before, now "1:5", and
            // raises ArtnetNodeChange.
            reply[186] = reply[190] = 0x15;
            h.Send(reply, sender);
            h.Sync();
            Assert.Equal("1:5", node.formatInputString());
            Assert.Contains(node, changed);
        }
    }

    [Fact]
    public void NamedReplyReplacesTheUnknownNodeOfItsIp()
    {
        using (Harness h = new Harness().Start())
        using (UdpClient sender = Harness.Sender("127.0.0.2"))
        {
            // DMX from an address that sent no reply makes an unnamed node; a later reply from
            // that address leaves one node, now named.
            h.Send(Harness.Dmx(0x00, 0, 1), sender);
            h.Sync();
            Assert.Equal(ArtnetServer.ArtnetServerNode.UNKNOWNNAME, Assert.Single(h.Server.ServerNodes).longName);

            h.Send(Harness.PollReply("Desk", "Lighting desk", ""), sender);
            h.Sync();
            Assert.Equal("Lighting desk", Assert.Single(h.Server.ServerNodes).longName);
        }
    }

    [Fact]
    public void RemoveDropsOneNodeAndRefreshDropsAllAndPolls()
    {
        using (Harness h = new Harness().Start())
        using (UdpClient a = Harness.Sender("127.0.0.2"))
        using (UdpClient b = Harness.Sender("127.0.0.3"))
        using (UdpClient listener = Harness.Listener(h.Server.Port))
        {
            h.Send(Harness.PollReply("A", "Node A", ""), a);
            h.Send(Harness.PollReply("B", "Node B", ""), b);
            h.Sync();
            Assert.Equal(2, h.Server.ServerNodes.Count);

            // removeNode acts at once, with no Sync; refreshServerNodes empties the list and
            // broadcasts a 14-byte ArtPoll.
            h.Server.removeNode(h.Server.ServerNodes.First(node => node.longName == "Node A"));
            Assert.Equal("Node B", Assert.Single(h.Server.ServerNodes).longName);

            h.Server.refreshServerNodes();
            Assert.Empty(h.Server.ServerNodes);
            Assert.Equal(14, Harness.Receive(listener, 0x2000).Length);
        }
    }

    [Fact]
    public void PollRepliesUnder201BytesAreIgnoredAnd211BytesAreTaken()
    {
        using (Harness h = new Harness().Start())
        using (UdpClient shortSender = Harness.Sender("127.0.0.2"))
        using (UdpClient edgeSender = Harness.Sender("127.0.0.3"))
        {
            // At 200 bytes the reply gets no node; at 211 bytes it is taken, and its node's
            // bindIndex is 0.
            byte[] tooShort = Harness.PollReply("Short", "Short node", "");
            Array.Resize(ref tooShort, 200);
            byte[] edge = Harness.PollReply("Edge", "Edge node", "");
            Array.Resize(ref edge, 211);
            h.Send(tooShort, shortSender);
            h.Send(edge, edgeSender);
            h.Sync();

            ArtnetServer.ArtnetServerNode node = Assert.Single(h.Server.ServerNodes);
            Assert.Equal("Edge node", node.longName);
            Assert.Equal(0, node.bindIndex);
        }
    }
}
