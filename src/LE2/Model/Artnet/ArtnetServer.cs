/*
 * Listens for Art-Net traffic on a UDP port bound to one network adapter, tracks the nodes and DMX
 * universes it sees, and answers polls as a node of its own. A background thread receives
 * datagrams, checks the Art-Net tag and dispatches by opcode: DMX output packets update
 * per-universe counters, payload copies and channel histories; poll replies create or update node
 * records; ArtSync packets are counted and their sender compared. A one-second Windows Forms timer
 * turns the counters gathered since the last tick into rates and activity flags, works out which
 * universes of the input subnet carry traffic, and then clears the counters. Nodes live in a
 * sorted list keyed by IP, long name and bind index, and also in per-universe lists for the output
 * subnet; m_lockObject is taken around access to these lists and to the socket. start only chooses
 * an adapter, and setting CurNetworkAdapter or Port is what stops the receive thread and launches
 * it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LE.Model;

namespace LE2.Model.Artnet {
    public class ArtnetServer
    {
        /// <summary>
        /// Offset of the sequence byte in an ArtDmx packet; onOutputPacket reads it and
        /// generateOutputHeader writes 0 there.
        /// </summary>
        private const int DMXPACKET_SEQUENCE_OFFSET = 12;
        /// <summary>
        /// Endpoint of the most recent ArtSync packet; the next ArtSync is compared with it to set
        /// ArtSyncConflict.
        /// </summary>
        public IPEndPoint m_lastArtSyncEndPoint = null;

        #region HelperClasses

        /// <summary>
        /// Carries the node that a send failed for, with the socket error kept as the inner
        /// exception and the node's ToString text in the message.
        /// </summary>
        public class ArtnetNodeSendException : Exception
        {
            public ArtnetServerNode node;

            public ArtnetNodeSendException(ArtnetServerNode node, Exception innerException)
                : base("Unable to send data to " + node.ToString(), innerException)
            {
                this.node = node;
            }
        }

        /// <summary>
        /// One known Art-Net device, made from a poll reply, as an "Unknown" placeholder from DMX
        /// traffic, or as a manual entry. Port slots pair universes[i] with subnets[i], and -1 in
        /// both marks an unused slot.
        /// </summary>
        public class ArtnetServerNode
        {
            public const string UNKNOWNNAME = "Unknown";
            /// <summary>
            /// Stays true until onPollReply has raised ArtnetNodeDetected for this node once.
            /// </summary>
            public bool isNew = true;
            public bool isConnected = true;
            /// <summary>
            /// Set when the node is created and refreshed by every poll reply it sends.
            /// </summary>
            public DateTime lastPollReply = DateTime.Now;

            public string shortName = UNKNOWNNAME;
            public string longName = UNKNOWNNAME;
            public string ip = "";
            public int port = DEFAULT_ARTNET_PORT;
            public ArtNetServerStyle style = ArtNetServerStyle.ARTNET_SERVER;
            public string report = "";
            public bool isAManualEntry = false;
            /// <summary>
            /// Part of the node key, so one IP can hold several nodes that differ only by bind
            /// index.
            /// </summary>
            public byte bindIndex = 0;

            public int nbPorts = 0;
            /// <summary>
            /// Sized for every subnet/universe pair, but onPollReply fills only the first
            /// ARTNET_MAX_PORTS slots; formatInputString still scans the whole array.
            /// </summary>
            public int[] universes = new int[ARTNET_SUBNETS * ARTNET_SUBNET_UNIVERSES];
            public int[] subnets = new int[ARTNET_SUBNETS * ARTNET_SUBNET_UNIVERSES];

            /// <summary>
            /// Indexed by universe number (0..15) of the input subnet in onOutputPacket; it holds
            /// what this node alone sent to each universe.
            /// </summary>
            public UniverseStats[] universeActivities = new UniverseStats[ARTNET_SUBNETS];

            /// <summary>
            /// Marks every port slot unused and makes each universe record name this node as its
            /// sender.
            /// </summary>
            public ArtnetServerNode()
            { 
                for (int i = 0; i < universes.Length; ++i)
                {
                    universes[i] = -1;
                    subnets[i] = -1;
                }

                for (int i = 0; i < universeActivities.Length; ++i)
                {
                    universeActivities[i] = new UniverseStats(i);
                    universeActivities[i].lastSenderNode = this;
                }
            }

            /// <summary>
            /// Turns the interval's packet counts into flags and rates, e.g. 45 packets over 1500
            /// ms gives round(45 × 0.667) = 30 packets per second.
            /// </summary>
            public void updateStats(Int64 elapsedMs)
            {
                for (int i = 0; i < universeActivities.Length; ++i)
                {
                    universeActivities[i].isActive = universeActivities[i].counter != 0;
                    universeActivities[i].packetsPerSecond = (uint)Math.Round(universeActivities[i].counter * (1000.0 / elapsedMs));
                    universeActivities[i].hasMultipleSenders = universeActivities[i].senderCounter != 0;
                }
            }

            public void resetCounters()
            {
                for (int i = 0; i < universeActivities.Length; ++i)
                {
                    universeActivities[i].resetCounters();
                }
            }

            /// <summary>
            /// Two nodes are equal when IP and port match and their short names match or either is
            /// still "Unknown", so a placeholder equals the named node on the same endpoint.
            /// List.Remove, List.Contains, SortedList.IndexOfValue and the sender comparison in
            /// onOutputPacket all go through this.
            /// </summary>
            public override bool Equals(object obj)
            {
                ArtnetServerNode node = obj as ArtnetServerNode;
                if (node == null)
                {
                    return false;
                }
                return this.ip == node.ip && this.port == node.port && (this.shortName == node.shortName || this.shortName == UNKNOWNNAME || node.shortName == UNKNOWNNAME);
            }

            /// <summary>
            /// Hashing on the IP alone keeps equal nodes hashing equally, since Equals requires
            /// equal IPs.
            /// </summary>
            public override int GetHashCode()
            {
                return this.ip.GetHashCode();
            }

            public override string ToString()
            {
                string s = this.longName + " (" + this.ip + ")";
                if (nbPorts > 0)
                {
                    s += ". Inputs: " + formatInputString();
                }

                return s;
            }

            /// <summary>
            /// Lists used slots as subnet:universe, e.g. "0:3, 1:5"; with no ports or no used slot
            /// the result is "not subscribed.".
            /// </summary>
            public string formatInputString()
            {
                string s = "";
                int nbSubscriptions = 0;
                if (nbPorts > 0)
                {
                    for (int i = 0; i < universes.Length; ++i)
                    {
                        if (universes[i] != -1)
                        {
                            if (nbSubscriptions > 0)
                            {
                                s += ", ";
                            }
                            s += string.Format("{0}:{1}", subnets[i], universes[i]);
                            nbSubscriptions++;
                        }
                    }
                }

                if (nbSubscriptions == 0)
                    s = "not subscribed.";

                return s;
            }
            /// <summary>
            /// Copies only the first node.nbPorts slots and leaves isNew, isAManualEntry, bindIndex
            /// and lastPollReply as they were.
            /// </summary>
            public void copyFrom(ArtnetServerNode node)
            {
                shortName = node.shortName;
                longName = node.longName;
                isConnected = node.isConnected;
                ip = node.ip;
                port = node.port;
                style = node.style;
                report = node.report;
                nbPorts = node.nbPorts;
                for (int i = 0; i < node.nbPorts; ++i)
                {
                    universes[i] = node.universes[i];
                    subnets[i] = node.subnets[i];
                }
            }
        }

        /// <summary>
        /// Traffic record for one universe: the receive thread bumps the counters, and updateStats
        /// turns them into flags on each timer tick. data holds the latest 512-channel payload and
        /// histories holds one history per channel.
        /// </summary>
        public class UniverseStats
        {
            public ArtnetServerNode lastSenderNode = null;
            public uint senderCounter = 0;
            public bool hasMultipleSenders = false;
            public uint counter = 0;
            /// <summary>
            /// Last sequence number received; 0 means none yet or sequencing switched off by the
            /// sender.
            /// </summary>
            public byte sequence = 0;
            public Int64 sequenceErrors = 0;
            public bool sequenceError = false;
            public uint packetsPerSecond = 0;
            public bool isActive = false;
            public int id;
            public int subnet;
            public byte[] data = new byte[512];
            public Artnetominator.DMXHistory[] histories = new Artnetominator.DMXHistory[512];

            public UniverseStats(int id)
            {
                this.id = id;
                for (int i = 0; i < 512; ++i)
                {
                    histories[i] = new Artnetominator.DMXHistory();
                }
            }

            public void updateStats(Int64 elapsedMs)
            {
                isActive = counter != 0;
                hasMultipleSenders = senderCounter != 0;
                packetsPerSecond = (uint)Math.Round(counter * (1000.0 / elapsedMs));
                // A single gap can be noise, so the flag is raised only after three or more gaps
                // in one interval.
                sequenceError = sequenceErrors > 2;
            }

            public void resetCounters()
            {
                senderCounter = 0;
                counter = 0;
                sequenceErrors = 0;
            }

            /// <summary>
            /// Clears payload, channel histories and sender tracking but leaves the counters;
            /// resetCounters does the reverse.
            /// </summary>
            public void clearHistories()
            {
                for (int i = 0; i < 512; ++i)
                {
                    histories[i].clear();
                    data[i] = 0;
                }
                lastSenderNode = null;
                hasMultipleSenders = false;
                sequence = 0;
            }
        }

        /// <summary>
        /// Counts ArtDmx packets per subnet of the current Net, whatever the input subnet is.
        /// </summary>
        public class SubnetStats
        {
            public uint counter = 0;
            public uint packetsPerSecond = 0;
            public bool isActive = false;

            public SubnetStats()
            {
            }
        }
        #endregion

        #region PublicEnums

        /// <summary>
        /// Opcode values as 16-bit numbers; fillArtnetHeader writes them low byte first, as Art-Net
        /// requires.
        /// </summary>
        public enum ArtNetOpCode
        {
            ARTNET_OpPoll       = 0x2000,
            ARTNET_OpPollReply  = 0x2100,
            ARTNET_OpOutput     = 0x5000,
            ARTNET_OpSync       = 0x5200,
            ARTNET_OpAddress          = 0x6000,
            ARTNET_OpInput            = 0x7000,
            ARTNET_OpTodRequest       = 0x8000,
            ARTNET_OpTodData          = 0x8100,
            ARTNET_OpTodControl       = 0x8200,
            ARTNET_OpRdm              = 0x8300,
            ARTNET_OpVideoSetup       = 0xA010,
            ARTNET_OpVideoPalette     = 0xA020,
            ARTNET_OpVideoData        = 0xA040,
            ARTNET_OpMacMaster        = 0xF000,
            ARTNET_OpMacSlave         = 0xF100,
            ARTNET_OpFirmwareMaster   = 0xF200,
            ARTNET_OpFirmwareReply    = 0xF300,
            ARTNET_OpIpProg           = 0xF800,
            ARTNET_OpIpProgReply      = 0xF900,
            ARTNET_OpMedia             = 0x9000,
            ARTNET_OpMediaPatch        = 0x9100,
            ARTNET_OpMediaControl      = 0x9200,
            ARTNET_OpMediaContrlReply  = 0x9300
        };

        /// <summary>
        /// Style codes as carried in byte 200 of an ArtPollReply.
        /// </summary>
        public enum ArtNetServerStyle
        {
            ARTNET_NODE       = 0x00,
            ARTNET_SERVER     = 0x01,
            ARTNET_MEDIASERVER = 0x02,
            ARTNET_ROUTE       = 0x03,
            ARTNET_BACKUP      = 0x04,
            ARTNET_CONFIG      = 0x05
        };


        #endregion

        #region NetProperty
        /// <summary>
        /// ArtDmx packets whose Net byte (offset 15) differs from this value are dropped in
        /// onOutputPacket.
        /// </summary>
        public int Net
        {
            get
            {
                return m_net;
            }
            set
            {
                if (m_net == value)
                {
                    return;
                }
                m_net = value;
                // Rebuilds every stats array, so counters, payloads and histories of the earlier
                // Net are discarded and the per-universe node lists start empty.
                createNewHistories();
            }
        }

        #endregion
        
        private const byte ARTNET_PROTOCOL_VERSION_H = 0;
        /// <summary>
        /// Protocol version 14, sent as two bytes, high byte first, at offsets 10 and 11.
        /// </summary>
        private const byte ARTNET_PROTOCOL_VERSION_L = 14;
        private const int ARTNET_MAX_PORTS = 4; // Max ports for interfaces (a node may have multiple interfaces)
        /// <summary>
        /// Subnet and universe are each 4-bit fields, hence 16 of each.
        /// </summary>
        public const int ARTNET_SUBNETS = 16;
        public const int ARTNET_SUBNET_UNIVERSES = 16;

        /// <summary>
        /// Besides being advertised, LONGNAME lets isEndPointMyself spot this server's own poll
        /// replies coming back by broadcast.
        /// </summary>
        private const string LONGNAME = "ArtNetominator is watching you.";
        private const string SHORTNAME = "ArtNetominator";

        /// <summary>
        /// Byte offsets in an ArtPollReply of the NumPorts low byte, the four SwIn bytes, the four
        /// SwOut bytes and the bind index.
        /// </summary>
        private const int ARTNET_NBPORTS_OFFSET = 173;
        private const int ARTNET_SWIN_OFFSET = 186;
        private const int ARTNET_SWOUT_OFFSET = 190;
        private const int ARTNET_BINDINDEX_OFFSET = 211;

        private const string UNKNOWN_NODE_NAME = "Unknown";

        public const int DEFAULT_ARTNET_PORT = 6454;
        public const string DEFAULT_ARTNET_IP = "2.255.255.255";

        /// <summary>
        /// Eight bytes including the trailing NUL; every Art-Net packet starts with them.
        /// </summary>
        public const string ARTNET_TAG = "Art-Net\x00";
        /// <summary>
        /// Length of the ArtDmx header; the DMX payload starts at this offset.
        /// </summary>
        public const int ARTNET_HEADER_LENGTH = 18;

        /// <summary>
        /// ASCII bytes of ARTNET_TAG, filled in the constructor; isArtnetPacket compares against
        /// them and fillArtnetHeader copies them.
        /// </summary>
        private byte[] ARTNET_TAG_BYTES;

        /// <summary>
        /// Measures the real time between ticks so rates do not assume the timer fired exactly
        /// every second.
        /// </summary>
        private Stopwatch m_updateStopWatch = new Stopwatch();
        /// <summary>
        /// Loop flag for receiveThread; stop sets it before closing the socket so the loop ends
        /// after the pending Receive fails.
        /// </summary>
        private bool m_end;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread while the counters it reads are
        /// bumped on the receive thread.
        /// </summary>
        private System.Windows.Forms.Timer m_updateTimer;
        private Thread m_receiveThread;
        private UdpClient m_socket;
        /// <summary>
        /// An empty value means no adapter is preferred by MAC in initNetworkAdapters.
        /// </summary>
        private string m_preferredNetworkAdapterMAC = "";
        private NetworkAdapter m_networkAdapter = null;
        /// <summary>
        /// Broadcast address of the current adapter, compared in the CurNetworkAdapter setter to
        /// tell whether the same adapter needs a restart.
        /// </summary>
        private string m_artnetBroadcastIp;

        /// <summary>
        /// Per-universe stats for the input subnet, with payloads, histories, sequence and sender
        /// tracking; index is the universe number.
        /// </summary>
        private UniverseStats[] m_inputUniversesStats;
        /// <summary>
        /// Only its counters are used: computeSubscribedUniverses reads them to decide which
        /// universes to advertise.
        /// </summary>
        private UniverseStats[] m_inUseInputUniversesStats;
        private UniverseStats[] m_outputUniversesStats;
        /// <summary>
        /// Up to ARTNET_MAX_PORTS universe numbers of the input subnet that had traffic in the last
        /// interval, in ascending order, with -1 in unused slots; sendPollReply advertises them.
        /// </summary>
        private int[] m_subscribedUniverses;

        private SubnetStats[] m_inputSubnetsStats;

        /// <summary>
        /// Keyed by keyForNode; a SortedList, so ServerNodes returns nodes in key order.
        /// </summary>
        private SortedList<string, ArtnetServerNode> m_serverNodes = new SortedList<string, ArtnetServerNode>();
        /// <summary>
        /// Manual entries are kept here as well as in m_serverNodes so savePreferences can write
        /// them and clearArtnetServerNodes can keep them.
        /// </summary>
        private List<ArtnetServerNode> m_manualNodes = new List<ArtnetServerNode>();

        private SubsystemStatus m_status = new SubsystemStatus();

        private int m_port = DEFAULT_ARTNET_PORT;

        /// <summary>
        /// Index is a universe number of OutputSubnet; each list holds the nodes whose poll reply
        /// lists that universe on OutputSubnet.
        /// </summary>
        private List<List<ArtnetServerNode>> m_universeArtnetNodes = new List<List<ArtnetServerNode>>(); // List of ServerNode's for each universe

        private DateTime m_pollStart;

        private int m_inputSubnet = 0;
        private int m_outputSubnet = 0;

        private byte[,] m_dmxDataBuffer = new byte[ARTNET_SUBNETS, 512];

        /// <summary>
        /// These events are raised on the receive thread from onPollReply, onOutputPacket and
        /// getServerNodeByIp, and on the caller's thread from removeNode, sometimes while
        /// m_lockObject is held.
        /// </summary>
        public event ArtnetNodeDetectedHandler ArtnetNodeDetected;
        public event ArtnetNodeChangeHandler ArtnetNodeChange;
        public delegate void ArtnetNodeDetectedHandler(ArtnetServerNode node);
        public delegate void ArtnetNodeChangeHandler(ArtnetServerNode node);

        private object m_lockObject = new object();

        /// <summary>
        /// Builds the tag bytes and stats and empties the subscription slots; the timer is created
        /// here but only started by launchThread.
        /// </summary>
        public ArtnetServer()
        {
            ARTNET_TAG_BYTES = ASCIIEncoding.ASCII.GetBytes(ARTNET_TAG);
            m_subscribedUniverses = new int[ARTNET_MAX_PORTS];
            for (int i = 0; i < ARTNET_MAX_PORTS; ++i)
            {
                m_subscribedUniverses[i] = -1;
            }
            createNewHistories();

            m_updateTimer = new System.Windows.Forms.Timer();
            m_updateTimer.Interval = 1000;
            m_updateTimer.Tick += new EventHandler(m_updateTimer_Tick);
        }

        /// <summary>
        /// Builds all arrays first and assigns them afterwards, so the fields are swapped in one
        /// step each. The single loop fills both subnet-sized and universe-sized arrays, which
        /// holds because ARTNET_SUBNETS and ARTNET_SUBNET_UNIVERSES are both 16.
        /// </summary>
        private void createNewHistories()
        {
            SubnetStats[] newInputStats = new SubnetStats[ARTNET_SUBNETS];
            UniverseStats[] newInputUniverseStats = new UniverseStats[ARTNET_SUBNET_UNIVERSES];
            UniverseStats[] newInUseInputUniverseStats = new UniverseStats[ARTNET_SUBNET_UNIVERSES];
            UniverseStats[] newOutputUniverseStats = new UniverseStats[ARTNET_SUBNET_UNIVERSES];

            List<List<ArtnetServerNode>> newUniverseArtnetNodes = new List<List<ArtnetServerNode>>();

            for (int i = 0; i < ARTNET_SUBNET_UNIVERSES; ++i)
            {
                newUniverseArtnetNodes.Add(new List<ArtnetServerNode>());
                newInputStats[i] = new SubnetStats();
                newInputUniverseStats[i] = new UniverseStats(i);
                newInUseInputUniverseStats[i] = new UniverseStats(i);
                newOutputUniverseStats[i] = new UniverseStats(i);
            }

            m_inputSubnetsStats = newInputStats;
            m_inputUniversesStats = newInputUniverseStats;
            m_inUseInputUniversesStats = newInUseInputUniverseStats;
            m_outputUniversesStats = newOutputUniverseStats;
            m_universeArtnetNodes = newUniverseArtnetNodes;
        }

        /// <summary>
        /// Writes subnets, adapter MAC and port as child values; the current adapter's MAC is
        /// stored when one is selected, else the preferred one.
        /// </summary>
        public void savePreferences(System.Xml.XmlNode node)
        {
		    LE.Model.XmlHelpers.setChildValue(node, "inputSubnet",      InputSubnet);
		    LE.Model.XmlHelpers.setChildValue(node, "outputSubnet",     OutputSubnet);
            LE.Model.XmlHelpers.setChildValue(node, "networkAdapter",   CurNetworkAdapter != null ? CurNetworkAdapter.mac : PreferredNetworkAdapterMAC);
	        LE.Model.XmlHelpers.setChildValue(node, "port",             Port);

	        // write manual entries for artnet nodes 
	        if (m_manualNodes.Count > 0 )
	        {
                System.Xml.XmlNode manualNodeNode = LE.Model.XmlHelpers.createChild(node, "manualNodes");
		        foreach (ArtnetServerNode manualNode in m_manualNodes )
		        {
                    System.Xml.XmlNode nodeNode = LE.Model.XmlHelpers.createChild(manualNodeNode, "artnetNode");
                    LE.Model.XmlHelpers.setAttribute(nodeNode, "ip",        manualNode.ip);
                    LE.Model.XmlHelpers.setAttribute(nodeNode, "port",      manualNode.port);
                    LE.Model.XmlHelpers.setAttribute(nodeNode, "shortname", manualNode.shortName);
                   	LE.Model.XmlHelpers.setAttribute(nodeNode, "longname",  manualNode.longName);
                    System.Xml.XmlNode inputsNode = LE.Model.XmlHelpers.createChild(nodeNode, "inputs");
			        // Only the first nbPorts slots are written, one input element per port with
			        // its subnet and universe.
			        for ( int i = 0; i < manualNode.nbPorts; ++i )
			        {
                        System.Xml.XmlNode inputNode = LE.Model.XmlHelpers.createChild(inputsNode, "input");
                        LE.Model.XmlHelpers.setAttribute(inputNode, "subnet",   manualNode.subnets[ i ] );
                        LE.Model.XmlHelpers.setAttribute(inputNode, "universe", manualNode.universes[ i ] );
			        }
		        }
	        }
        }

        #region InputOutputSubnetsProperties
        /// <summary>
        /// Changing the input subnet clears counters and histories, since they described the old
        /// subnet, and broadcasts a poll reply with the new subnet.
        /// </summary>
        public int InputSubnet
	    {
            get { return m_inputSubnet; }
            set 
            {
                if (m_inputSubnet == value)
                {
                    return;
                }
                m_inputSubnet = value;
                resetCounters();
                resetHistories();
                sendPollReply();
            }
	    }

	    /// <summary>
	    /// Changing the output subnet rebuilds the per-universe node lists from the known nodes'
	    /// ports and then announces itself again.
	    /// </summary>
	    public int OutputSubnet
	    {
		    get
		    {
			    return m_outputSubnet;
		    }
            set
            {
                if (m_outputSubnet == value)
                {
                    return;
                }
                m_outputSubnet = value;
                populateUniverseArtnetNodes();
                sendPollReply();
            }
	    }
        #endregion InputOutputSubnetsProperties

        public LE.Model.SubsystemStatus Status
        {
            get { return m_status; }
        }

        /// <summary>
        /// Throws for a subnet outside 0..15 rather than returning null.
        /// </summary>
        public SubnetStats getSubnetStats(int subnet)
	    {
            if (subnet < 0 || subnet >= ARTNET_SUBNETS)
            {
                throw new Exception("Invalid subnet index: " + subnet);
            }
            return m_inputSubnetsStats[subnet];
	    }

        /// <summary>
        /// Throws for a universe outside 0..15; the result is the live record, which the receive
        /// thread keeps changing.
        /// </summary>
        public UniverseStats getUniverseStats(int universe)
	    {
            if (universe < 0 || universe >= ARTNET_SUBNET_UNIVERSES)
            {
                throw new Exception("Invalid universe index: " + universe);
            }
            return m_inputUniversesStats[universe];
	    }
        public bool isInputUniverseActive(int universe)
        {
            if (universe < 0 || universe >= ARTNET_SUBNET_UNIVERSES)
                throw new Exception("Bad universe");
            return m_inputUniversesStats[universe].isActive;
        }
        public bool isOutputUniverseActive(int universe)
        {
            if (universe < 0 || universe >= ARTNET_SUBNET_UNIVERSES)
                throw new Exception("Bad universe");
            return m_outputUniversesStats[universe].isActive;
        }

        public string PreferredNetworkAdapterMAC
        {
            get
            {
                return m_preferredNetworkAdapterMAC;
            }
        }

        /// <summary>
        /// Setting a null adapter is ignored, as is the same adapter with an unchanged broadcast
        /// IP; otherwise the thread is stopped, the adapter swapped and the thread relaunched.
        /// Failures go into Status instead of being thrown.
        /// </summary>
        public NetworkAdapter CurNetworkAdapter
        {
            get
            {
                return m_networkAdapter;
            }
            set
            {
                try
                {
                    if (value == null || (m_networkAdapter == value && m_artnetBroadcastIp == value.broadcastIp))
                    {
                        return;
                    }
                    stop();
                    m_networkAdapter = value;
                    m_artnetBroadcastIp = value.broadcastIp;
                    launchThread();
                }
                catch (Exception exc)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "Error setting network adapter.",exc);
               }
            }
        }

        /// <summary>
        /// With no adapter yet the new port is only stored and is used when the thread is next
        /// launched; otherwise the socket is rebound at once.
        /// </summary>
        public int Port
        {
            get
            {
                return m_port;
            }
            set
            {
                if (m_port == value)
                {
                    return;
                }
                m_port = value;
                if (m_networkAdapter == null)
                {
                    return;
                }
                try
                {
                    stop();
                    launchThread();
                }
                catch (Exception exc)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "Error setting port.",exc);
                }
            }
        }

        /// <summary>
        /// Set by initSocket when an exclusive bind to the port fails because the address is in
        /// use; the server then binds with address reuse.
        /// </summary>
        public bool AnotherAppIsUsingPort { get; set; }


        /// <summary>
        /// This is a List of all of the known ArtNet nodes
        /// </summary>
        public List<ArtnetServerNode> ServerNodes
        {
            // Returns a copy taken under the lock, so callers can loop over it while the receive
            // thread adds nodes.
            get
            {
                lock ( m_lockObject )
                {
                    return new List<ArtnetServerNode>(m_serverNodes.Values);
                }
            }
        }

        /// <summary>
        /// Drops the node from the manual list and every universe list, marks it disconnected,
        /// removes it from the node list and raises ArtnetNodeChange.
        /// </summary>
        public void removeNode(ArtnetServerNode node)
        {
            if (node.isAManualEntry)
            {
                m_manualNodes.Remove(node);
            }
            removeServerNodeFromAllUniverses(node);
            node.isConnected = false;
            lock (m_lockObject)
            {
                // IndexOfValue compares with the overridden Equals, so it finds the first entry
                // with the same IP, port and a compatible short name.
                int idx = m_serverNodes.IndexOfValue(node);
                if (idx != -1)
                {
                    m_serverNodes.RemoveAt(idx);
                }
            }
            if (ArtnetNodeChange != null)
            {
                ArtnetNodeChange(node);
            }
        }
        /// <summary>
        /// Drops every discovered node and broadcasts a poll; replies then rebuild the list while
        /// manual entries stay.
        /// </summary>
        public void refreshServerNodes()
        {
            clearArtnetServerNodes();
            sendPoll();
        }

        private void clearArtnetServerNodes()
        {
            lock (m_lockObject)
            {
                // The lock is re-entrant, so removeNode can lock again inside it; i-- steps back
                // over the removed entry so the next one is not skipped.
                for (int i = 0; i < m_serverNodes.Count; i++)
                {
                    ArtnetServerNode node = m_serverNodes.Values[i];
                    if(!node.isAManualEntry)
                    {
                        removeNode(node);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Builds an 18-byte ArtDmx header with sequence, physical port, SubUni and Net all 0 and a
        /// length of 512 sent high byte first: 512 &gt;&gt; 8 = 2 and 512 &amp; 0xff = 0.
        /// </summary>
        public byte[] generateOutputHeader()
        {
		    byte[] pOutData = new byte[ARTNET_HEADER_LENGTH];
		    fillArtnetHeader(pOutData, ArtNetOpCode.ARTNET_OpOutput);

		    pOutData[10] = ARTNET_PROTOCOL_VERSION_H;
		    pOutData[11] = ARTNET_PROTOCOL_VERSION_L;
            pOutData[DMXPACKET_SEQUENCE_OFFSET] = 0;
		    pOutData[13] = 0;
		    pOutData[14] = 0;
		    pOutData[15] = 0;

		    UInt16 len = 512;

		    pOutData[16] = (byte)(len >> 8);
		    pOutData[17] = (byte)(len & 0xff);

		    return pOutData;
        }

        /// <summary>
        /// Only chooses an adapter; assigning it to CurNetworkAdapter is what launches the receive
        /// thread.
        /// </summary>
        public void start(List<NetworkAdapter> adapters)
        {
            initNetworkAdapters(adapters);
        }

        /// <summary>
        /// The timer stops first so no tick runs during the restart. Closing the socket under the
        /// lock makes a blocked Receive fail, and the thread is then aborted and joined for up to
        /// five seconds.
        /// </summary>
        public void stop()
        {
            m_updateTimer.Stop();
            m_end = true;
            lock (m_lockObject)
            {
                if (m_socket != null)
                {
                    m_socket.Client.Shutdown(SocketShutdown.Both);
                    m_socket.Close();
                }
            }
            if (m_receiveThread != null)
            {
                m_receiveThread.Abort();
                m_receiveThread.Join(5000);
            }
            m_socket = null;
        }

        /// <summary>
        /// m_end is cleared before the thread starts, or the receive loop would exit at once after
        /// a stop.
        /// </summary>
        private void launchThread()
        {
            m_end = false;
            m_receiveThread = new Thread(receiveThread);
            m_receiveThread.IsBackground = true;
            m_receiveThread.Start();
            m_updateTimer.Start();
            m_updateStopWatch.Start();
        }

        /// <summary>
        /// Packs subnet into the high nibble and universe into the low one, e.g. subnet 1, universe
        /// 5 gives (1 &lt;&lt; 4) + 5 = 21 (0x15); both must be 0..15 to fit a byte.
        /// </summary>
        private byte formatSubnetUniverse(int subnet, int universe)
        {
            return (byte)((subnet << 4) + universe);
        }

        /// <summary>
        /// Converts the counts gathered since the last tick into rates and flags, then clears them.
        /// The order matters: resetCounters runs last, or every rate would read zero.
        /// </summary>
        private void m_updateTimer_Tick(object sender, EventArgs e)
        {
            m_updateStopWatch.Stop();
            Int64 elapsedMs = m_updateStopWatch.ElapsedMilliseconds;
            // The 1 ms floor keeps the rate formulas from dividing by zero.
            if (elapsedMs == 0)
            {
                elapsedMs = 1;
            }

            // One loop covers subnet and universe arrays because both hold 16 entries.
            for (int i = 0; i < ARTNET_SUBNETS; ++i)
            {
                m_inputSubnetsStats[i].isActive = m_inputSubnetsStats[i].counter != 0;
                m_inputSubnetsStats[i].packetsPerSecond = (uint)Math.Round(m_inputSubnetsStats[i].counter * (1000.0 / elapsedMs));
                m_inputUniversesStats[i].updateStats(elapsedMs);
                m_outputUniversesStats[i].updateStats(elapsedMs);
            }
            lock (m_lockObject)
            {
                foreach(ArtnetServerNode node in this.ServerNodes)
                {
                    node.updateStats(elapsedMs);
                }
            }

            // Read before resetCounters zeroes the sync count.
            IsReceivedArtSync = m_nbSyncPacketsReceived > 0;
            computeSubscribedUniverses();
            resetCounters();
            // Restart starts the next interval from zero.
            m_updateStopWatch.Restart();
        }

        /// <summary>
        /// Fills the slots in ascending universe order with universes of the input subnet that had
        /// traffic, at most four, and sets the rest to -1. E.g. traffic on 2 and 7 gives [2, 7, -1,
        /// -1]; if the slots were [2, -1, -1, -1], slot 1 changed and a poll reply is sent. Send
        /// errors are ignored.
        /// </summary>
        private void computeSubscribedUniverses()
        {
            int nbSubscribedUniverses = 0;
            bool subnetUniverseChanged = false;
            for (int i = 0; i < ARTNET_SUBNET_UNIVERSES; ++i)
            {
                if (nbSubscribedUniverses < ARTNET_MAX_PORTS && m_inUseInputUniversesStats[i].counter > 0)
                {
                    if (m_subscribedUniverses[nbSubscribedUniverses] != i)
                    {
                        subnetUniverseChanged = true;
                    }
                    m_subscribedUniverses[nbSubscribedUniverses] = i;
                    nbSubscribedUniverses++;
                }
            }
            for (int i = nbSubscribedUniverses; i < ARTNET_MAX_PORTS; ++i)
            {
                if (m_subscribedUniverses[i] != -1)
                {
                    subnetUniverseChanged = true;
                }
                m_subscribedUniverses[i] = -1;
            }
            if (subnetUniverseChanged)
            {
                try
                {
                    sendPollReply();
                }
                catch { }
            }
        }

        /// <summary>
        /// Zeroes the per-interval counters of all stats and nodes, including the ArtSync count;
        /// sequence numbers, payloads and histories are kept.
        /// </summary>
        private void resetCounters()
        {
            m_nbSyncPacketsReceived = 0;
            for (int i = 0; i < ARTNET_SUBNET_UNIVERSES; ++i)
            {
                m_inputUniversesStats[i].resetCounters();
                m_outputUniversesStats[i].resetCounters();
                m_inUseInputUniversesStats[i].resetCounters();
                m_inputSubnetsStats[i].counter = 0;
            }
            lock (m_lockObject)
            {
                foreach (ArtnetServerNode node in this.ServerNodes)
                {
                    node.resetCounters();
                }
            }
        }

        /// <summary>
        /// Only the input universes hold histories worth clearing when the subnet or thread
        /// changes.
        /// </summary>
        private void resetHistories()
        {
            for (int i = 0; i < ARTNET_SUBNET_UNIVERSES; ++i)
            {
                m_inputUniversesStats[i].clearHistories();
            }
        }

        private Int64 m_nbSyncPacketsReceived = 0;

        /// <summary>
        /// Binds the socket, clears stats, polls for nodes and then receives until m_end is set. A
        /// failed bind or poll leaves the error in Status and ends the thread.
        /// </summary>
        private void receiveThread()
        {
            if (!initSocket())
            {
                return;
            }
            resetCounters();
            resetHistories();

            try
            {
                this.refreshServerNodes(); // Send a poll request to all the nodes on the subnet, this should generate responses
            }
            catch(Exception exc)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "Error refreshing nodes.",exc);
                return;
            }

            // Receive fills this with the sender of each datagram.
            IPEndPoint endpoint = null;
            while (!m_end)
            {
                try
                {
                    byte[] data = m_socket.Receive(ref endpoint);
                    onDataReceived(data, endpoint);
                    // A successful packet clears any earlier error, so Status shows only an
                    // ongoing receive problem.
                    Status.clearError();
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception exc)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "Error receiving ArtNet.",exc);
                }
            }
        }

        /// <summary>
        /// Options must be set before Bind; the socket is bound to the adapter's own IP and m_port,
        /// and sends give up after 100 ms.
        /// </summary>
        private void setSocketOptions(UdpClient socket, bool reuseAddress)
        {
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(CurNetworkAdapter.ip), m_port);
            socket.ExclusiveAddressUse = false;
            socket.EnableBroadcast = true;
            socket.Client.SendTimeout = 100;
            socket.Client.ReceiveBufferSize = 7864320;  // 7.5MB buffer
            if (reuseAddress)
            {
                socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            }
            socket.Client.Bind(endPoint);
        }

        /// <summary>
        /// Binds once without address reuse to learn whether another application holds the port,
        /// then closes and binds again with reuse either way. Throws if a socket is still open, so
        /// stop must run first. On failure the error is in Status, the socket is closed and false
        /// is returned.
        /// </summary>
        private bool initSocket()
        {
            lock (m_lockObject)
            {
                if (m_socket != null)
                {
                    throw new Exception("Socket should be closed");
                }
                try
                {
                    // Setup a socket for receiving datagrams where we 
                    // set the Socket option that allows an address to
                    // be reused by other sockets.
                    m_socket = new UdpClient();
                    try
                    {
                        setSocketOptions(m_socket, false);
                        AnotherAppIsUsingPort = false;
                        m_socket.Close();
                        m_socket = new UdpClient();
                        setSocketOptions(m_socket, true);
                    }
                    catch (SocketException exc)
                    {
                        // Another program owns the port, so the flag is set and the bind is
                        // retried with address reuse.
                        if (exc.SocketErrorCode == SocketError.AddressAlreadyInUse)
                        {
                            AnotherAppIsUsingPort = true;
                            m_socket.Close();
                            m_socket = new UdpClient();
                            setSocketOptions(m_socket, true);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    Status.clearError();
                }
                catch (SocketException exc)
                {
                    // Reached when even the reuse bind reports the address in use.
                    if (exc.SocketErrorCode == SocketError.AddressAlreadyInUse)
                    {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "Port already in use.", "The port " + Port + " is already used by another service. Make sure OSC or TUIO isn't using it.");
                    }
                    else
                    {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "Error setting network adapter.", exc);
                    }
                }
                catch (Exception exc)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet,"Error initializing ArtNet server. Network adapter ip: " + CurNetworkAdapter.ip + ".", exc);
                }
                // Status.clearError ran on success, so any error here comes from this attempt.
                if (Status.HasErrors)
                {
                    if (m_socket != null)
                    {
                        m_socket.Close();
                        m_socket = null;
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The adapter with the saved MAC wins at once (an empty saved MAC matches none); otherwise
        /// the last adapter in 2.x.x.x is picked, else any adapter that replaces a loopback
        /// choice, else the first.
        /// </summary>
        private void initNetworkAdapters(List<NetworkAdapter> adapters)
        {
            // With no adapters an error is recorded and no thread is launched.
            if (adapters.Count == 0)
            {
                this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "No network adapter found.", "Please setup at least one network adapter in order to be able to use ArtNet.");
                return;
            }

            NetworkAdapter selectedAdapter = adapters[0];
            foreach (NetworkAdapter adapter in adapters)
            {
                if (m_preferredNetworkAdapterMAC != "" && adapter.mac == m_preferredNetworkAdapterMAC)
                {
                    selectedAdapter = adapter;
                    break;
                }
                if (adapter.ipBytes[0] == 2)
                {
                    selectedAdapter = adapter;
                }
                else if (selectedAdapter.type == NetworkInterfaceType.Loopback && adapter.type != NetworkInterfaceType.Loopback)
                {
                    selectedAdapter = adapter;
                }
            }
            // Going through the property setter stops any running thread and launches a new one.
            CurNetworkAdapter = selectedAdapter;
        }

        /// <summary>
        /// True when the latest ArtSync came from a different endpoint than the one before it.
        /// </summary>
        public bool ArtSyncConflict
        {
            get;
            private set;
        }

        /// <summary>
        /// True when at least one ArtSync arrived in the last timer interval.
        /// </summary>
        public bool IsReceivedArtSync
        {
            get;
            private set;
        }

        /// <summary>
        /// Drops datagrams without the tag and dispatches the rest by opcode; opcodes not handled
        /// here are ignored.
        /// </summary>
        private void onDataReceived(byte[] data, IPEndPoint endPoint)
        {
            if (!isArtnetPacket(data))
            {
                return;
            }
            // The opcode is sent low byte first at offsets 8 and 9, e.g. bytes 0x00, 0x50 give
            // (0x50 << 8) + 0x00 = 0x5000, ARTNET_OpOutput.
            ArtNetOpCode opCode = (ArtNetOpCode)((data[ARTNET_TAG_BYTES.Length + 1] << 8) + data[ARTNET_TAG_BYTES.Length]);
            switch (opCode)
            {
                case ArtNetOpCode.ARTNET_OpPoll:
                    onPoll(data);
                    break;
                case ArtNetOpCode.ARTNET_OpPollReply:
                    onPollReply(data, endPoint);
                    break;
                case ArtNetOpCode.ARTNET_OpOutput:
                    onOutputPacket(data, endPoint);
                    break;
                case ArtNetOpCode.ARTNET_OpSync:
                    // check if endPoints are equal
                    if (m_lastArtSyncEndPoint != null && !endPoint.Equals(m_lastArtSyncEndPoint))
                    {
                        ArtSyncConflict = true;
                    }
                    else
                    {
                        ArtSyncConflict = false;
                    }
                    m_lastArtSyncEndPoint = endPoint;
                    m_nbSyncPacketsReceived++;
                    break;
            }
        }

        /// <summary>
        /// Compares the first eight bytes with the tag, trailing NUL included.
        /// </summary>
        private bool isArtnetPacket(byte[] data)
        {
            for (int i = 0; i < ARTNET_TAG_BYTES.Length; ++i)
            {
                if (data[i] != ARTNET_TAG_BYTES[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Broadcast poll replies reach this server too; adapter IP, port and LONGNAME together
        /// identify its own.
        /// </summary>
        private bool isEndPointMyself(IPEndPoint endPoint, string longName)
        {
            return (endPoint.Address.ToString() == CurNetworkAdapter.ip && 
                endPoint.Port == m_port && 
                longName == LONGNAME);
        }

        private int m_net = 0;

        /// <summary>
        /// Handles an ArtDmx packet: checks Net, counts it for its subnet, keeps only the input
        /// subnet, checks the length, then records sequence gaps, the sender node and the payload.
        /// Byte 14 carries subnet (high nibble) and universe (low nibble), byte 15 the Net.
        /// </summary>
        private void onOutputPacket(byte[] data, IPEndPoint endPoint)
        {
            if (data.Length <= ARTNET_HEADER_LENGTH)
            {
                return;
            }
            int universe = data[14] & 0xF;
            int subnet = (data[14] & 0xF0) >> 4;
            if (data[15] != m_net)
                return;
            // Counted before the input-subnet check so subnet activity is known for every subnet
            // of the Net.
            m_inputSubnetsStats[subnet].counter++;
            if (subnet != InputSubnet)
            {
                return;
            }
            if (universe >= ARTNET_SUBNETS)
            {
                return;
            }
            // Length is sent high byte first: bytes 0x02, 0x00 give 512, so the packet needs at
            // least 18 + 512 = 530 bytes; 0 means take the rest of the datagram.
            int dataLength = (data[16] << 8) + data[17];
            if (dataLength == 0)
            {
                dataLength = data.Length - ARTNET_HEADER_LENGTH;
            }
            if (data.Length < ARTNET_HEADER_LENGTH + dataLength)
            {
                return;
            }
            // Both records are counted only after the length check, so short packets never count
            // as traffic.
            m_inputUniversesStats[universe].counter++;
            m_inUseInputUniversesStats[universe].counter++;

            byte receivedSequenceNumber = data[DMXPACKET_SEQUENCE_OFFSET];
            byte lastSequenceNumber = m_inputUniversesStats[universe].sequence;
            m_inputUniversesStats[universe].sequence = receivedSequenceNumber;
            // Counts a gap only when both numbers are non-zero and increasing, e.g. 10 then 13
            // skips two; a wrap such as 255 then 1 and a sender using 0 are not counted.
            if (receivedSequenceNumber != 0 && lastSequenceNumber != 0 && 
                lastSequenceNumber < receivedSequenceNumber && receivedSequenceNumber - lastSequenceNumber > 1)
            {
                m_inputUniversesStats[universe].sequenceErrors++;
            }

            // Unknown senders get an "Unknown" placeholder node, so every packet has a node to
            // credit.
            ArtnetServerNode senderNode = getServerNodeByIp(endPoint.Address.ToString());

            // A port change is reported because node lists show and key on the sender's endpoint.
            if (senderNode.port != endPoint.Port)
            {
                senderNode.port = endPoint.Port;
                if (this.ArtnetNodeChange != null)
                {
                    ArtnetNodeChange(senderNode);
                }
            }


            senderNode.universeActivities[universe].counter++;
            // Counts a second sender only when another node sent to a universe that was active in
            // the last interval, so a plain change of source after silence is not flagged.
            if (m_inputUniversesStats[universe].lastSenderNode != null && !m_inputUniversesStats[universe].lastSenderNode.Equals(senderNode) && m_inputUniversesStats[universe].isActive)
            {
                m_inputUniversesStats[universe].senderCounter++;
            }
            m_inputUniversesStats[universe].lastSenderNode = senderNode;

            // The payload goes both to the universe record and to the sender's own record for that
            // universe.
            Buffer.BlockCopy(data, ARTNET_HEADER_LENGTH, m_inputUniversesStats[universe].data, 0, dataLength);
            Buffer.BlockCopy(data, ARTNET_HEADER_LENGTH, senderNode.universeActivities[universe].data, 0, dataLength);
            for (int i = 0; i < 512 && i < dataLength; ++i)
            {
                m_inputUniversesStats[universe].histories[i].addValueToHistory(data[i + ARTNET_HEADER_LENGTH]);
                senderNode.universeActivities[universe].histories[i].addValueToHistory(data[i + ARTNET_HEADER_LENGTH]);
            }
        }

        /// <summary>
        /// Replies to every poll straight away with this server's current state.
        /// </summary>
        private void onPoll(byte[] data)
        {
            this.m_pollStart = DateTime.Now;
            sendPollReply();
        }

        /// <summary>
        /// Reads an ArtPollReply into a node record and updates the output-subnet universe lists,
        /// raising detected or change events. Replies shorter than 201 bytes cannot hold the style
        /// byte at offset 200 and are ignored.
        /// </summary>
        private void onPollReply(byte[] data, IPEndPoint endPoint)
        {
            if (data.Length < 201) return;

            // Short name is 18 bytes at offset 26 and long name 64 bytes at offset 44, each ending
            // at the first NUL.
            string shortname = extractStringFromPollReply(data, 26, 18);
            string longname = extractStringFromPollReply(data, 44, 64);
            if (isEndPointMyself(endPoint, longname) )
            {
                return;
            }
            string ip = endPoint.Address.ToString();

            // Older, shorter replies have no bind index, so 0 is used.
            byte bindIndex = (data.Length > ARTNET_BINDINDEX_OFFSET) ? data[ARTNET_BINDINDEX_OFFSET] : (byte)0;

            ArtnetServerNode node = getServerNodeByIp(ip, longname, bindIndex);
            // Manual entries keep the values the user gave; replies do not overwrite them.
            if (node.isAManualEntry)
            {
                return;
            }

            // Port is sent low byte first: 0x36, 0x19 gives 0x1936 = 6454; 0 falls back to the
            // default port.
            int artnetPort = data[14] + (data[15] << 8);
            if (artnetPort == 0)
            {
                artnetPort = DEFAULT_ARTNET_PORT;
            }
            node.port = artnetPort;

            bool nodeHasChanged = false;
            node.isConnected = true;
            node.lastPollReply = DateTime.Now;

            // Node report, 64 bytes at offset 108.
            string reportString = extractStringFromPollReply(data, 108, 64);

            if (shortname != node.shortName || longname != node.longName || reportString != node.report)
            {
                nodeHasChanged = true;
            }

            node.shortName = shortname;
            node.longName = longname;
            node.report = reportString;

            // Only the low NumPorts byte is read, and the count is capped at four since the reply
            // carries four SwIn and four SwOut bytes.
            int nbPorts = data[ARTNET_NBPORTS_OFFSET];

            if (nbPorts > ARTNET_MAX_PORTS)
            {
                nbPorts = ARTNET_MAX_PORTS;
            }
            node.nbPorts = nbPorts;

            // Subnet / Universe
            for (int i = 0; i < ARTNET_MAX_PORTS; ++i)
            {
                // A port counts only when its SwIn and SwOut bytes agree; each holds subnet in the
                // high nibble and universe in the low, e.g. 0x23 is subnet 2, universe 3. Ports
                // past nbPorts or with differing bytes become -1.
                int newUniverse = -1;
                int newSubnet = -1;
                if (i < nbPorts)
                {
                    int swIn = (data[ARTNET_SWIN_OFFSET + i] & 0xF0) >> 4;
                    int universeIn = data[ARTNET_SWIN_OFFSET + i] & 0xF;
                    int swOut = (data[ARTNET_SWOUT_OFFSET + i] & 0xF0) >> 4;
                    int universeOut = data[ARTNET_SWOUT_OFFSET + i] & 0xF;
                    if (swIn == swOut && universeIn == universeOut)
                    {
                        newSubnet = swIn;
                        newUniverse = universeIn;
                    }
                }

                // When a slot changes, the node leaves the old universe's list if that slot was on
                // the output subnet and joins the new one if it is.
                if (node.subnets[i] != newSubnet || node.universes[i] != newUniverse)
                {
                    if (node.subnets[i] == OutputSubnet)
                    {
                        removeServerNodeFromUniverses(node, node.universes[i]);
                    }
                    if (newSubnet == this.OutputSubnet)
                    {
                        addServerNodeToUniverses(node, newUniverse);
                    }
                    nodeHasChanged = true;
                }

                node.subnets[i] = newSubnet;
                node.universes[i] = newUniverse;
            }

            node.style = (ArtNetServerStyle)data[200];

            // The first reply announces the node; later ones raise a change only when names,
            // report or ports differ.
            if (node.isNew)
            {
                if (this.ArtnetNodeDetected != null)
                {
                    ArtnetNodeDetected(node);
                }
                node.isNew = false;
            }
            else
            {
                if (nodeHasChanged && ArtnetNodeChange != null)
                {
                    ArtnetNodeChange(node);
                }
            }
        }

        /// <summary>
        /// Drops the node from every per-universe list; Remove matches by Equals and removes at
        /// most one entry per list.
        /// </summary>
        private void removeServerNodeFromAllUniverses(ArtnetServerNode serverNode)
        {
            lock (m_lockObject)
            {
                foreach (List<ArtnetServerNode> node in m_universeArtnetNodes)
                {
                    node.Remove(serverNode);
                }
            }
        }

        /// <summary>
        /// -1 marks an unused slot, which has no list to leave.
        /// </summary>
        private void removeServerNodeFromUniverses(ArtnetServerNode serverNode, int universe)
        {
            if (universe == -1)
            {
                return;
            }
            lock (m_lockObject)
            {
                m_universeArtnetNodes[universe].Remove(serverNode);
            }
        }

        /// <summary>
        /// Adds the node to the list of each of its used ports on the output subnet.
        /// </summary>
        private void addServerNodeToUniverses(ArtnetServerNode serverNode)
        {
            lock (m_lockObject)
            {
                for (int i = 0; i < serverNode.nbPorts; ++i)
                {
                    if (serverNode.universes[i] != -1 && serverNode.subnets[i] == this.OutputSubnet)
                    {
                        addServerNodeToUniverses(serverNode, serverNode.universes[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Contains uses Equals, so a node equal to one already listed is not added again.
        /// </summary>
        private void addServerNodeToUniverses(ArtnetServerNode serverNode, int universe)
        {
            if (universe == -1)
            {
                return;
            }
            lock (m_lockObject)
            {
                if (!m_universeArtnetNodes[universe].Contains(serverNode))
                {
                    m_universeArtnetNodes[universe].Add(serverNode);
                }
            }
        }

        /// <summary>
        /// Rebuilds all universe lists from scratch from the known nodes and the current output
        /// subnet.
        /// </summary>
        private void populateUniverseArtnetNodes()
        {
            lock (m_lockObject)
            {
                foreach (List<ArtnetServerNode> nodes in m_universeArtnetNodes)
                {
                    nodes.Clear();
                }
                foreach (ArtnetServerNode node in m_serverNodes.Values)
                {
                    for (int i = 0; i < node.nbPorts; ++i)
                    {
                        if (node.subnets[i] == this.OutputSubnet && node.universes[i] != -1)
                        {
                            m_universeArtnetNodes[node.universes[i]].Add(node);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first node with this IP whatever its name; if none exists an "Unknown"
        /// placeholder with bind index 0 is created.
        /// </summary>
        private ArtnetServerNode getServerNodeByIp(string ip)
        {
            ArtnetServerNode retServerNode;
            lock (m_lockObject)
            {
                // FirstOrDefault on key/value pairs yields a default pair whose Value is null when
                // nothing matches.
                retServerNode = m_serverNodes.FirstOrDefault(s => s.Value.ip == ip).Value;
            }
            if (retServerNode == null)
            {
                retServerNode = getServerNodeByIp(ip, UNKNOWN_NODE_NAME, 0);
            }
            return retServerNode;
        }

        /// <summary>
        /// Looks the node up by its full key and creates and stores one when missing. The lookup
        /// and the insert take the lock separately.
        /// </summary>
        private ArtnetServerNode getServerNodeByIp(string ip, string longName, byte bindIndex)
        {
            ArtnetServerNode retServerNode = null;
            string key = keyForNode(ip, longName, bindIndex);
            lock (m_lockObject)
            {
                m_serverNodes.TryGetValue(key, out retServerNode);
            }
            if (retServerNode == null)
            {
                retServerNode = new ArtnetServerNode();
                retServerNode.ip = ip;
                retServerNode.longName = longName;
                retServerNode.bindIndex = bindIndex;
                lock (m_lockObject)
                {
                    m_serverNodes.Add(key, retServerNode);

                    // Once a named reply arrives for an IP, any placeholder "Unknown" nodes made
                    // from its DMX traffic are dropped and reported disconnected, so the IP is not
                    // listed twice.
                    if (longName != UNKNOWN_NODE_NAME)
                    {
                        foreach (var match in m_serverNodes.Where(s => s.Value.ip == ip && s.Value.longName == UNKNOWN_NODE_NAME).ToList())
                        {
                            m_serverNodes.Remove(match.Key);
                            match.Value.isConnected = false;
                            if (ArtnetNodeChange != null)
                            {
                                ArtnetNodeChange(match.Value);
                            }
                        }
                    }

                    // A node made from a poll reply is announced by onPollReply once its fields
                    // are filled in; only placeholders made from DMX traffic are announced here.
                    if (longName == UNKNOWN_NODE_NAME && this.ArtnetNodeDetected != null)
                    {
                        this.ArtnetNodeDetected(retServerNode);
                    }
                }
            }
            return retServerNode;
        }

        private string keyForNode(string ip, string longName, int bindIndex)
        {
            return ip + longName + bindIndex;
        }

        /// <summary>
        /// Reads at most length bytes from offset and stops at the first NUL; the caller must
        /// ensure data reaches offset + length.
        /// </summary>
        private string extractStringFromPollReply(byte[] data, int offset, int length)
        {
            int end = offset + length;
            for (int i = offset; i < offset + length; ++i)
            {
                if (data[i] == 0)
                {
                    end = i;
                    break;
                }
            }
            
            string s = ASCIIEncoding.ASCII.GetString(data, offset, (end - offset));
            s = s.Replace("\0", "");
            return s;
        }

        /// <summary>
        /// A 14-byte ArtPoll: header, protocol version, then zero flags at byte 12 and zero
        /// priority at byte 13, broadcast to the Art-Net port.
        /// </summary>
        private void sendPoll()
        {
            byte[] sendData = new byte[14];

            fillArtnetHeader(sendData, ArtNetOpCode.ARTNET_OpPoll);
            sendData[10] = ARTNET_PROTOCOL_VERSION_H;
            sendData[11] = ARTNET_PROTOCOL_VERSION_L;
            sendData[12] = 0;
            sendData[13] = 0;
            broadcast(sendData);
        }

        /// <summary>
        /// Writes the tag at offsets 0..7 and the opcode low byte first at 8 and 9.
        /// </summary>
        private void fillArtnetHeader(byte[] header, ArtNetOpCode opCode)
        {
            ARTNET_TAG_BYTES.CopyTo(header, 0);
            header[8] = (byte)((int)opCode & 0xFF);
            header[9] = (byte)((int)opCode >> 8);
        }

        /// <summary>
        /// Builds a 239-byte ArtPollReply describing this server: adapter IP and MAC, port, names,
        /// a report of subnets and Status, and the subscribed universes of the input subnet.
        /// Nothing is sent until an adapter is chosen.
        /// </summary>
        private void sendPollReply()
        {
            byte[] sendData = new byte[239];

            // Header
            fillArtnetHeader(sendData, ArtNetOpCode.ARTNET_OpPollReply);

            NetworkAdapter adapter = this.CurNetworkAdapter;
            if (adapter == null)
            {
                return;
            }
            // Ip Address (10-13)
            adapter.ipBytes.CopyTo(sendData, 10);

            // Port (14-15)
            sendData[14] = (byte)(m_port & 0xFF);
            // Port is written low byte first, matching how onPollReply reads other nodes' ports.
            sendData[15] = (byte)(m_port >> 8);

            // NetSwitch & SubSwitch  (18-19)
            sendData[18] = 0;
            sendData[19] = 0;

            // Oem (20 - 21)
            sendData[20] = 0xFF;
            sendData[21] = 0xFF;

            // Status (23)
            sendData[23] = 0xf0;

            // ShortName (26 - 43)
            ASCIIEncoding.ASCII.GetBytes(SHORTNAME).CopyTo(sendData, 26);

            // LongName (44 - 107)
            ASCIIEncoding.ASCII.GetBytes(LONGNAME).CopyTo(sendData, 44);

            // E.g. "Input subnet: 0 Output subnet: 1." followed by notes when Status has errors or
            // warnings.
            string reportString = "Input subnet: " + InputSubnet +
                " Output subnet: " + OutputSubnet + ".";
            if (m_status.HasErrors)
            {
                reportString += " Has errors.";
            }
            if (m_status.HasWarnings)
            {
                reportString += " Has warnings.";
            }
            ASCIIEncoding.ASCII.GetBytes(reportString).CopyTo(sendData, 108);

            sendData[174] = (byte)'E';	// put dmx & rdm in input mode
            sendData[175] = (byte)'E';
            sendData[176] = (byte)'E';
            sendData[177] = (byte)'E';

            // Each used slot i advertises the same subnet/universe byte in SwIn and SwOut, which
            // is the form onPollReply accepts as a port.
            int nbSubscribedUniverses = 0;
            for (int i = 0; i < m_subscribedUniverses.Length; ++i)
            {
                if (m_subscribedUniverses[i] != -1)
                {
                    nbSubscribedUniverses++;
                    sendData[ARTNET_SWIN_OFFSET + i] = formatSubnetUniverse(InputSubnet, m_subscribedUniverses[i]);
                    sendData[ARTNET_SWOUT_OFFSET + i] = formatSubnetUniverse(InputSubnet, m_subscribedUniverses[i]);
                }
            }
            // High byte of NumPorts; the count never exceeds four, so it is always 0.
            sendData[172] = 0;

            if (nbSubscribedUniverses > 0)
            {
                sendData[ARTNET_NBPORTS_OFFSET] = (byte)nbSubscribedUniverses;
            }
            else
            {
                sendData[ARTNET_NBPORTS_OFFSET] = 0;
                sendData[ARTNET_SWIN_OFFSET] = formatSubnetUniverse(InputSubnet, 0);
                sendData[ARTNET_SWOUT_OFFSET] = formatSubnetUniverse(InputSubnet, 1);
            }

            // Style Code
            sendData[200] = (byte)ArtNetServerStyle.ARTNET_NODE;

            // Mac (201 - 206)
            adapter.macBytes.CopyTo(sendData, 201);

            // send to all
            broadcast(sendData);
        }
        
        /// <summary>
        /// Sends to the limited broadcast address on the bound port. Holding the lock keeps stop
        /// from closing the socket mid-send; with no socket nothing is sent.
        /// </summary>
        private void broadcast(byte[] data)
        {
            lock (m_lockObject)
            {
                if (m_socket != null)
                {
                    m_socket.Send(data, data.Length, "255.255.255.255", m_port);
                }
            }
        }
    }
}
