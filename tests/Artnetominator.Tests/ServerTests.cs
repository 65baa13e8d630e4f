using System.Linq;
using LE2.Model.Artnet;
using Xunit;

public class ServerTests
{
    [Fact]
    public void DmxLandsInItsUniverseAndHistories()
    {
        using (Harness h = new Harness().Start())
        {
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
}
