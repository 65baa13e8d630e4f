using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LE.Model;
using LE2.Model;
using LE2.Model.Artnet;
using Xunit;

// One collection: the servers' timers tick only on the thread that pumps them.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]

/// <summary>
/// A server on the local-only adapter of a scanned NetworkAdapterManager, on a port of its own,
/// fed from 127.0.0.1. Subnet 15 carries the marker packets that tell when the server has read
/// what was sent before them, so the tests keep off it.
/// </summary>
sealed class Harness : IDisposable
{
    const int MarkerSubnet = 15;
    static int s_nextPort = 16500;

    public readonly NetworkAdapterManager Manager = new NetworkAdapterManager();
    public readonly ArtnetServer Server = new ArtnetServer();
    readonly UdpClient m_sender = Sender("127.0.0.1");

    public Harness()
    {
        Manager.scanForAdapters();
        Server.Port = NextPort();
    }

    public static int NextPort()
    {
        return Interlocked.Increment(ref s_nextPort);
    }

    public static UdpClient Sender(string ip)
    {
        return new UdpClient(new IPEndPoint(IPAddress.Parse(ip), 0));
    }

    /// <summary>
    /// Hears what the server broadcasts on the port, beside the server's own socket.
    /// </summary>
    public static UdpClient Listener(int port)
    {
        UdpClient listener = new UdpClient();
        listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        listener.Client.ReceiveTimeout = 5000;
        return listener;
    }

    public static byte[] Receive(UdpClient listener, int opCode)
    {
        IPEndPoint from = null;
        while (true)
        {
            byte[] packet = listener.Receive(ref from);
            if (packet.Length >= 10 && packet[8] + (packet[9] << 8) == opCode)
                return packet;
        }
    }

    public static string Text(byte[] packet, int offset)
    {
        return Encoding.ASCII.GetString(packet, offset, packet.Length - offset).Split('\0')[0];
    }

    public Harness Start()
    {
        Server.start(new List<NetworkAdapter> { Manager.NetworkAdapters[0] });
        SendUntil(Marker(), () => Server.getSubnetStats(MarkerSubnet).counter > 0);
        return this;
    }

    public static byte[] Packet(int opCode, int length)
    {
        byte[] packet = new byte[length];
        Encoding.ASCII.GetBytes(ArtnetServer.ARTNET_TAG).CopyTo(packet, 0);
        packet[8] = (byte)(opCode & 0xFF);
        packet[9] = (byte)(opCode >> 8);
        return packet;
    }

    public static byte[] Dmx(int subnetUniverse, byte sequence, params byte[] values)
    {
        byte[] packet = Packet(0x5000, ArtnetServer.ARTNET_HEADER_LENGTH + values.Length);
        packet[12] = sequence;
        packet[14] = (byte)subnetUniverse;
        packet[16] = (byte)(values.Length >> 8);
        packet[17] = (byte)values.Length;
        values.CopyTo(packet, ArtnetServer.ARTNET_HEADER_LENGTH);
        return packet;
    }

    /// <summary>
    /// A 239-byte ArtPollReply whose ports take the given subnet/universe bytes as both input and
    /// output.
    /// </summary>
    public static byte[] PollReply(string shortName, string longName, string report, params byte[] ports)
    {
        byte[] packet = Packet(0x2100, 239);
        Encoding.ASCII.GetBytes(shortName).CopyTo(packet, 26);
        Encoding.ASCII.GetBytes(longName).CopyTo(packet, 44);
        Encoding.ASCII.GetBytes(report).CopyTo(packet, 108);
        packet[173] = (byte)ports.Length;
        ports.CopyTo(packet, 186);
        ports.CopyTo(packet, 190);
        return packet;
    }

    byte[] Marker()
    {
        byte[] marker = Dmx(MarkerSubnet << 4, 0, 1);
        marker[15] = (byte)Server.Net;
        return marker;
    }

    public void Send(byte[] packet, UdpClient sender = null)
    {
        (sender ?? m_sender).Send(packet, packet.Length, "127.0.0.1", Server.Port);
    }

    /// <summary>
    /// Sends the packet again until the condition holds, for packets that may reach a socket
    /// that is not yet bound.
    /// </summary>
    public void SendUntil(byte[] packet, Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < 5000, "The server did not read the packet.");
            Send(packet);
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Returns once the server has read everything sent before.
    /// </summary>
    public void Sync()
    {
        ArtnetServer.SubnetStats marker = Server.getSubnetStats(MarkerSubnet);
        uint counter = marker.counter;
        Send(Marker());
        Assert.True(WaitFor(() => marker.counter > counter, false), "The server did not read the marker.");
    }

    /// <summary>
    /// Returns after exactly one update tick that took in everything sent before.
    /// </summary>
    public void Tick()
    {
        Sync();
        Assert.True(WaitFor(() => Server.getSubnetStats(MarkerSubnet).counter == 0, true), "No update tick.");
    }

    /// <summary>
    /// Waits up to five seconds for the condition, pumping the timers' messages if asked.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, bool pump, int milliseconds = 5000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > milliseconds)
                return false;
            if (pump)
                Application.DoEvents();
            Thread.Sleep(5);
        }
        return true;
    }

    public void Dispose()
    {
        Server.stop();
        m_sender.Close();
    }
}
