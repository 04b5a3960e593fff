using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BelviLin.Communications;

/// <summary>
/// UDP transport for device discovery. Frames have the layout that Send_Data and BroadcastData
/// write: !(ip:port)&lt;Command&gt;[length]payload followed by a new line.
/// </summary>
public class UdpSocket
{
    private static readonly Regex FrameHeader = new(@"^!(\([^)]*\))(<[^>]*>)\[(\d+)\]");

    private readonly Func<string, string, byte[], Task<int>> _commandHandler;
    private Socket _socket;
    private IPEndPoint _remoteEndPoint;
    private volatile bool _receiving;

    /// <summary>
    /// The handler receives "(ip:port)", "&lt;Command&gt;" and the payload of every frame the
    /// server takes in, as the TCP listener passes them.
    /// </summary>
    public UdpSocket(Func<string, string, byte[], Task<int>> commandHandler)
    {
        _commandHandler = commandHandler;
    }

    /// <summary>
    /// Binds to the given address and port and receives frames until Close is called.
    /// </summary>
    public void Server(string address, int port)
    {
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _socket.Bind(new IPEndPoint(IPAddress.Parse(address), port));
        _receiving = true;
        Task.Run(Receive);
    }

    /// <summary>
    /// Aims later sends at the given endpoint, which may be a broadcast address; no receive loop
    /// is started.
    /// </summary>
    public void Client(string address, int port)
    {
        _remoteEndPoint = new IPEndPoint(IPAddress.Parse(address), port);
    }

    /// <summary>
    /// Sends the bytes as one datagram, broadcast allowed, to the endpoint given to Client. The
    /// sending socket is closed again at once, since discovery makes one client per port.
    /// </summary>
    public void Send(byte[] data)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = true };
        socket.SendTo(data, _remoteEndPoint);
    }

    /// <summary>
    /// Closes the socket, which also ends the receive loop of a server.
    /// </summary>
    public void Close()
    {
        _receiving = false;
        _socket?.Close();
    }

    private void Receive()
    {
        var buffer = new byte[65535];

        while (_receiving)
        {
            try
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                var received = _socket.ReceiveFrom(buffer, ref sender);
                var frame = buffer[..received];

                // Latin1 maps each byte to one char, so header positions are byte positions.
                var header = FrameHeader.Match(Encoding.Latin1.GetString(frame));
                if (!header.Success) continue;

                var length = int.Parse(header.Groups[3].Value);
                if (header.Length + length > frame.Length) continue;

                var payload = frame[header.Length..(header.Length + length)];
                Task.Run(() => _commandHandler(header.Groups[1].Value, header.Groups[2].Value, payload));
            }
            catch (Exception)
            {
                // A closed socket ends the loop; any other fault drops that datagram only.
                if (!_receiving) break;
            }
        }
    }
}
