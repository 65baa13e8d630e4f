/*
 * Fills a universe details panel from one universe's stats: a title with the net:subnet:id address
 * and combined universe number, a packet-rate line and a sender line.
 */
namespace Artnetominator.Controls {
  using System.Windows.Controls;

  using LE2.Model.Artnet;

  public partial class UniverseDetailsControl : UserControl {
    public UniverseDetailsControl() {
      this.InitializeComponent();
    }

    public void update(int net, ArtnetServer.UniverseStats stats, int subnet) {
      // Net 1, subnet 2, id 3 gives 256 + 32 + 3 = 291, shown as hex 123.
      var universeNumber = net * 256 + subnet * 16 + stats.id;
      this.titleBox.Content = $"Details for {net}:{subnet:00}:{stats.id:00} (universe {universeNumber}/hex{universeNumber:X3})";

      // Packets per second
      var packetsText = "No Activity Detected.";
      var senderText = "";
      // Sender text stays empty without traffic, and the multiple-sender warning wins over the
      // last sender's name.
      if (stats.packetsPerSecond > 0) {
        packetsText = $"{stats.packetsPerSecond} packets/s";
        if (stats.hasMultipleSenders) {
          senderText = "Warning! Multiple senders.";
        } else if (stats.lastSenderNode != null) {
          senderText = $"From {stats.lastSenderNode.longName}";
        }
      }

      // Appended even when no activity is reported.
      if (stats.sequenceError) {
        packetsText += " MISSING PACKETS WARNING! Your network may be dropping Art-Net packets.";
      }

      this.packetsBox.Content = packetsText;
      this.senderBox.Content = senderText;
    }
  }
}
