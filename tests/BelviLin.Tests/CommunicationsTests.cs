/*
 * Checks both ends of the instrument link that need no hardware: binary payloads read back with
 * TypeConvertor as the BinaryFormatter binder, and UDP discovery frames parsed by UdpSocket. The
 * payload tests serialize lists of objects and expect listed types to come through while a foreign
 * type makes deserialization throw. The discovery test starts a UdpSocket server on a free
 * loopback port, sends three datagrams from a client UdpSocket, and expects only the well-formed
 * one to reach the handler, split into its address, command and exact payload bytes.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using BelviLin.Communications;
using Shared_Classes;
using Xunit;

namespace BelviLin.Tests;

public class CommunicationsTests
{
    /// <summary>
    /// Writes Keyed_Object under the instrument's own assembly name, as the instrument sends it.
    /// </summary>
    private sealed class InstrumentAssemblyBinder : SerializationBinder
    {
        /// <summary>
        /// A null name keeps the formatter's default for that part, so only Keyed_Object's assembly
        /// name is replaced and its type name stays as it is.
        /// </summary>
        public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            assemblyName = serializedType == typeof(Keyed_Object)
                ? "PELSALOR_Instrument, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"
                : null;
            typeName = null;
        }

        /// <summary>
        /// This binder is only used for writing; a null type leaves reading to the formatter's
        /// default binding.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName) => null;
    }

    [Fact]
    public void InstrumentSettingsPayload_IsReadBackThroughTypeConvertor()
    {
        var points = new[] { new[] { 0.0, 0.0 }, new[] { 10.0, 20.0 } };
        var stream = new MemoryStream();
        // The stream now names Keyed_Object as coming from the instrument assembly, so reading it
        // back succeeds only if TypeConvertor maps that name onto the local Keyed_Object.
        new BinaryFormatter { Binder = new InstrumentAssemblyBinder() }.Serialize(stream, new List<object>
        {
            new Keyed_Object { Key = "Serial_Number", Value = "PL-0042" },
            new Keyed_Object { Key = "Dark_Value", Value = 37 },
            new Keyed_Object { Key = "ASTM_Correction_Points", Value = points }
        });
        stream.Position = 0;

        // As EthernetCommunications reads <SyncSettings>.
        var packet = (IList<object>)new BinaryFormatter { Binder = new TypeConvertor() }.Deserialize(stream);

        var settings = packet.Cast<Keyed_Object>().ToDictionary(k => k.Key, k => k.Value);
        Assert.Equal("PL-0042", (string)settings["Serial_Number"]);
        Assert.Equal(37, (int)settings["Dark_Value"]);
        // The jagged array is compared element by element, not by reference.
        Assert.Equal(points, (double[][])settings["ASTM_Correction_Points"]);
    }

    [Fact]
    public void DeviceInfoPayload_IsRead_AndOtherTypesInAPayloadAreRefused()
    {
        // The default binder writes every type under its real assembly name.
        static MemoryStream Payload(List<object> packet)
        {
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, packet);
            stream.Position = 0;
            return stream;
        }

        // As EthernetCommunications reads <DeviceInfo>: name, serial number, address and port.
        var info = (IList<object>)new BinaryFormatter { Binder = new TypeConvertor() }
            .Deserialize(Payload(["PELSALOR", "PL-0042", "127.0.0.1", 50001]));
        Assert.Equal(["PELSALOR", "PL-0042", "127.0.0.1", 50001], info);

        // Version is not an accepted type, so the whole read is expected to throw, even though the
        // string before it would be accepted.
        Assert.Throws<SerializationException>(() => new BinaryFormatter { Binder = new TypeConvertor() }
            .Deserialize(Payload(["TxBl_Status_Text", new Version(1, 0)])));
    }

    private static byte[] Frame(string tcpInfo, string command, byte[] payload) =>
        [.. Encoding.ASCII.GetBytes($"!({tcpInfo})<{command}>[{payload.Length}]"), .. payload, .. "\r\n"u8];

    [Fact]
    public async Task Discovery_ServerHandsEachFrameToTheHandler_AndDropsMalformedOnes()
    {
        int port;
        using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            // Port 0 lets the OS pick a free port; the probe is closed again so the server can
            // bind to that port.
            probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            port = ((IPEndPoint)probe.LocalEndPoint!).Port;
        }

        var received = new List<(string TcpInfo, string Identifier, byte[] Payload)>();
        var firstFrame = new TaskCompletionSource();
        var server = new UdpSocket((tcpInfo, identifier, payload) =>
        {
            // UdpSocket calls the handler through Task.Run, so calls can overlap on different
            // threads.
            lock (received) received.Add((tcpInfo, identifier, payload));
            // TrySetResult, unlike SetResult, does not throw if a second frame arrives.
            firstFrame.TrySetResult();
            return Task.FromResult(0);
        });
        server.Server("127.0.0.1", port);

        try
        {
            var client = new UdpSocket((_, _, _) => Task.FromResult(0));
            client.Client("127.0.0.1", port);
            // A length longer than the datagram, then no header at all, then a good frame whose
            // payload holds the header's own marks.
            client.Send(Frame("127.0.0.1:50001", "DeviceInfo", [1])[..^3]);
            // Without the leading "!(", the header pattern fails and the datagram is skipped.
            client.Send("Identify\r\n"u8.ToArray());
            // The payload is cut by the header's length, so ']' and '>' inside it are not read as
            // header marks, and 255 checks that each byte keeps one Latin1 position.
            client.Send(Frame("127.0.0.1:50001", "DeviceInfo", [(byte)']', (byte)'>', 0, 255]));

            // If no frame arrives within five seconds, the delay task wins and the assertion
            // fails.
            Assert.Same(firstFrame.Task, await Task.WhenAny(firstFrame.Task, Task.Delay(5000)));
            // The extra wait lets any handler call for a malformed datagram finish, so Single
            // would also catch one that got through.
            await Task.Delay(200);

            var frame = Assert.Single(received);
            Assert.Equal("(127.0.0.1:50001)", frame.TcpInfo);
            Assert.Equal("<DeviceInfo>", frame.Identifier);
            Assert.Equal([(byte)']', (byte)'>', 0, 255], frame.Payload);
        }
        finally
        {
            // Closing stops the receive loop and frees the port, even when an assertion above has
            // failed.
            server.Close();
        }
    }
}
