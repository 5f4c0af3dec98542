/*
 * xUnit tests that play the admin side against UdpBeaconClient with a plain UdpClient. They send
 * serialized PingMessage and CommandMessage datagrams to the beacon's port and read its
 * PongMessage JSON back. Each beacon uses a port N and its admin uses N + 1, which is where the
 * heartbeat test receives broadcasts. The beacon binds in the background after Start, so the first
 * message of a test goes through SendUntil and later ones are sent once. Admins bound to loopback
 * get only direct replies, while the one bound to all addresses also gets heartbeats.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using JalneTix.Shared.Models;
using JalneTix.Shared.Networking;
using Xunit;

namespace JalneTix.Shared.Tests
{
    public class UdpBeaconClientTests
    {
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        private static UdpClient Admin(IPAddress address, int port)
        {
            var admin = new UdpClient();
            // Set before Bind, since the option only affects binds made after it. It lets the port
            // be bound while another socket still holds it.
            admin.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            admin.Client.Bind(new IPEndPoint(address, port));
            // A reply that never comes throws a SocketException after 5000 ms instead of blocking
            // the test.
            admin.Client.ReceiveTimeout = 5000;
            return admin;
        }

        private void Send(UdpClient admin, object message, int port)
        {
            // A byte array is sent as is, which lets a test send malformed JSON. Any other object
            // is serialized first.
            byte[] data = message as byte[] ?? Encoding.UTF8.GetBytes(_serializer.Serialize(message));
            admin.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
        }

        // Beacon mengikat port-nya di latar belakang: kirim ulang sampai event datang
        private static T SendUntil<T>(BlockingCollection<T> events, Action send)
        {
            T item;
            // Up to 10 tries with 500 ms waits, about 5 s in all. Only the first event is taken;
            // any duplicates from repeated sends stay in the collection.
            for (int i = 0; i < 10; i++)
            {
                send();
                if (events.TryTake(out item, 500)) return item;
            }
            throw new TimeoutException("Beacon tidak menjawab.");
        }

        private PongMessage Receive(UdpClient admin)
        {
            IPEndPoint from = null;
            // Takes the next datagram from any sender and parses it as a pong.
            return _serializer.Deserialize<PongMessage>(Encoding.UTF8.GetString(admin.Receive(ref from)));
        }

        [Fact]
        public void AnswersPingWithPong()
        {
            var beacon = new UdpBeaconClient(46100) { LabName = "Lab A", LicenseKey = "KEY-1" };
            // The pong below still expects Lab A, so this assignment must not replace the name.
            beacon.LabName = "";
            beacon.UpdateStatus("Ujian", "http://ujian.local/");
            var admins = new BlockingCollection<IPEndPoint>();
            beacon.OnAdminDiscovered += admins.Add;
            beacon.Start();

            // Terikat ke 127.0.0.1 saja, jadi heartbeat broadcast tidak ikut diterima
            using (var admin = Admin(IPAddress.Loopback, 46101))
            {
                // The discovered admin must be the ping's sender, that is, the admin socket's own
                // address and port.
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, 46101), SendUntil(admins, () => Send(admin, new PingMessage(), 46100)));
                var pong = Receive(admin);
                Assert.Equal(MessageType.Pong, pong.Type);
                Assert.Equal(Environment.MachineName, pong.ComputerName);
                // Only checked for being non-empty, since the IP and version differ per machine.
                Assert.False(string.IsNullOrEmpty(pong.IpAddress) || string.IsNullOrEmpty(pong.Version));
                Assert.Equal(new[] { "Ujian", "http://ujian.local/", "Lab A", "KEY-1" }, new[] { pong.Status, pong.CurrentUrl, pong.LabName, pong.LicenseKey });
            }
            beacon.Stop();
        }

        [Fact]
        public void TakesLicenseKeyAndPrintersFromPing()
        {
            var beacon = new UdpBeaconClient(46102);
            var keys = new BlockingCollection<string>();
            var printers = new BlockingCollection<List<PrinterInfo>>();
            beacon.OnLicenseKeyReceived += keys.Add;
            beacon.OnPrintersReceived += printers.Add;
            beacon.Start();

            using (var admin = Admin(IPAddress.Loopback, 46103))
            {
                var ping = new PingMessage { LicenseKey = "KEY-2", AvailablePrinters = new List<PrinterInfo> { new PrinterInfo { Name = "Epson" }, new PrinterInfo { Name = "Canon" } } };
                // The key event doubles as the sign that the ping arrived. The printers event from
                // the same ping is then simply awaited.
                Assert.Equal("KEY-2", SendUntil(keys, () => Send(admin, ping, 46102)));
                var list = TcpRpcTests.Next(printers);
                Assert.Equal(new[] { "Epson", "Canon" }, list.ConvertAll(p => p.Name));
                // The same instance, not a copy: the list passed to the event is the one the
                // beacon keeps.
                Assert.Same(list, beacon.LastAvailablePrinters);
            }
            beacon.Stop();
        }

        [Fact]
        public void ReceivesCommandsAndSkipsWhatIsNotJson()
        {
            var beacon = new UdpBeaconClient(46104);
            var commands = new BlockingCollection<CommandMessage>();
            beacon.OnCommandReceived += commands.Add;
            beacon.Start();

            using (var admin = Admin(IPAddress.Loopback, 46105))
            {
                // The Shutdown command only confirms that the beacon is listening.
                SendUntil(commands, () => Send(admin, new CommandMessage { Command = CommandType.Shutdown }, 46104));
                Send(admin, Encoding.UTF8.GetBytes("{\"Type\":2, bukan json"), 46104);
                Send(admin, new CommandMessage { Command = CommandType.LockScreen }, 46104);
                // The next event must be LockScreen. This shows that the broken datagram raised no
                // command and did not stop the beacon from receiving.
                var command = TcpRpcTests.Next(commands);
                Assert.Equal(MessageType.Command, command.Type);
                Assert.Equal(CommandType.LockScreen, command.Command);
            }
            beacon.Stop();
        }

        [Fact]
        public void BroadcastsHeartbeatUntilStopped()
        {
            // Bound to all addresses and created before the beacon starts, so broadcast
            // heartbeats, the first one included, reach it.
            using (var admin = Admin(IPAddress.Any, 46107))
            {
                var beacon = new UdpBeaconClient(46106) { LabName = "Lab B" };
                beacon.Start();
                Assert.Equal("Lab B", Receive(admin).LabName);
                var started = DateTime.UtcNow;
                Assert.Equal(MessageType.Pong, Receive(admin).Type);
                // The time between two consecutive heartbeats must fall between 2.0 and 3.5 s.
                Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 2.0, 3.5);
                beacon.Stop();

                // If no datagram comes in 3.5 s, the upper bound above, heartbeats have stopped.
                // The receive timeout surfaces as a SocketException.
                admin.Client.ReceiveTimeout = 3500;
                IPEndPoint from = null;
                Assert.Throws<SocketException>(() => admin.Receive(ref from));
            }
        }
    }
}
