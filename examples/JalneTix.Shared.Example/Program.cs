/*
 * Runs the admin and client sides in one process. A TcpRpcServer and a TcpRpcClient exchange JSON
 * text and raw byte frames in both directions. A plain UdpClient then plays the admin against a
 * UdpBeaconClient. Every asynchronous call is blocked on with Wait, and fixed sleeps stand in for
 * waiting on events, so the order of the printed lines depends on timing. The TCP pair is stopped
 * before the UDP part starts.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using JalneTix.Shared.Models;
using JalneTix.Shared.Networking;

namespace JalneTix.Shared.Example
{
    // Contoh singkat: sisi admin dan sisi klien dalam satu proses, di loopback
    internal static class Program
    {
        private static void Main()
        {
            var serializer = new JavaScriptSerializer();
            byte[] frame = { 0x52, 0x46, 1, 2, 3 };

            // TCP: admin (server) dan klien bertukar JSON dan frame "RF"
            var server = new TcpRpcServer();
            server.OnClientConnected += ip => Console.WriteLine("Admin: klien terhubung dari " + ip);
            server.OnMessageReceived += (ip, json) => Console.WriteLine("Admin: JSON dari " + ip + ": " + json);
            server.OnRawBufferReceived += (ip, bytes) => Console.WriteLine("Admin: frame dari " + ip + ": " + BitConverter.ToString(bytes));
            server.Start();

            var client = new TcpRpcClient();
            client.OnConnected += () => Console.WriteLine("Klien: terhubung");
            client.OnMessageReceived += json => Console.WriteLine("Klien: JSON: " + json);
            client.OnRawBufferReceived += bytes => Console.WriteLine("Klien: frame: " + BitConverter.ToString(bytes));
            client.ConnectAsync("127.0.0.1").Wait();
            // A fixed pause stands in for waiting on OnClientConnected, as the tests do, so that
            // the connection is accepted before the server sends to it by address.
            Thread.Sleep(300);
            client.SendAsync("{\"Status\":\"Siap\"}").Wait();
            client.SendRawAsync(frame).Wait();
            server.SendToClientAsync("127.0.0.1", serializer.Serialize(new CommandMessage { Command = CommandType.StartExam })).Wait();
            server.SendRawAsync("127.0.0.1", frame).Wait();
            // Gives both sides' handlers time to print before the connections are closed.
            Thread.Sleep(300);
            client.Disconnect();
            server.Stop();

            // UDP: beacon klien di port 45454, admin mendengarkan di port 45455
            var beacon = new UdpBeaconClient { LabName = "Lab Komputer 1" };
            // The status and URL set here are the values the beacon reports back in its pong, as
            // the tests check.
            beacon.UpdateStatus("Ujian", "http://ujian.local/");
            beacon.OnAdminDiscovered += admin => Console.WriteLine("Beacon: admin di " + admin);
            beacon.OnLicenseKeyReceived += key => Console.WriteLine("Beacon: kunci lisensi " + key);
            beacon.OnPrintersReceived += printers => Console.WriteLine("Beacon: printer " + string.Join(", ", printers.ConvertAll(p => p.Name)));
            beacon.OnCommandReceived += command => Console.WriteLine("Beacon: perintah " + command.Command);

            // Bound to all addresses, so the beacon's broadcast heartbeats reach it as well as
            // replies sent straight to it.
            using (var adminUdp = new UdpClient(new IPEndPoint(IPAddress.Any, 45455)))
            {
                var beaconEndPoint = new IPEndPoint(IPAddress.Loopback, 45454);
                IPEndPoint from = null;
                beacon.Start();
                // Receive has no timeout here and blocks until the first heartbeat. Start is
                // called only after the admin socket is bound, so that heartbeat is not missed.
                Console.WriteLine("Admin: heartbeat pertama: " + Encoding.UTF8.GetString(adminUdp.Receive(ref from)));

                var ping = new PingMessage
                {
                    LicenseKey = "CONTOH-123",
                    AvailablePrinters = new List<PrinterInfo> { new PrinterInfo { Name = "Printer Lab" }, new PrinterInfo { Name = "Printer Guru" } }
                };
                // A ping carrying a license key and printers makes the beacon raise both events
                // and answer with the pong read next.
                byte[] data = Encoding.UTF8.GetBytes(serializer.Serialize(ping));
                adminUdp.Send(data, data.Length, beaconEndPoint);
                Console.WriteLine("Admin: pong: " + Encoding.UTF8.GetString(adminUdp.Receive(ref from)));

                // The command raises OnCommandReceived on the beacon. The admin then just waits
                // for the next datagram.
                data = Encoding.UTF8.GetBytes(serializer.Serialize(new CommandMessage { Command = CommandType.LockScreen }));
                adminUdp.Send(data, data.Length, beaconEndPoint);
                Console.WriteLine("Admin: heartbeat berikutnya: " + Encoding.UTF8.GetString(adminUdp.Receive(ref from)));
            }
            beacon.Stop();
        }
    }
}
