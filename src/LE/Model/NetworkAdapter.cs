using System.Net.NetworkInformation;

namespace LE.Model {
    /// <summary>
    /// One IPv4 network adapter as NetworkAdapterManager finds it, with its addresses as text and
    /// as bytes.
    /// </summary>
    public class NetworkAdapter {
        public string name;
        public NetworkInterfaceType type;
        public string mac;
        public byte[] macBytes;
        public string ip;
        public byte[] ipBytes;
        public string mask;
        public byte[] maskBytes;
        public string broadcastIp;

        // The adapter selector lists the adapters themselves, so this is the text it shows.
        public override string ToString() {
            return name + " (" + ip + ")";
        }
    }
}
