/*
 * xUnit tests that drive TcpRpcServer and TcpRpcClient over loopback. They check connect and
 * disconnect events, delivery of JSON strings and raw byte frames in both directions, per-address
 * and broadcast sends, restarts of both sides, connect timeouts and refusal, and the server's cap
 * on frame length. Event handlers feed BlockingCollections and Next waits on them, so assertions
 * follow events rather than sleeps. Where a test needs to see the wire, a plain TcpClient stands
 * in for one side and ReadFrame parses the server's length-prefixed frames. Most tests use their
 * own fixed port.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalneTix.Shared.Networking;
using Xunit;

namespace JalneTix.Shared.Tests
{
    public class TcpRpcTests
    {
        /// <summary>
        /// Takes the next queued event, waiting up to 5000 ms. A missing event fails the test
        /// instead of hanging it. The UDP tests share this helper.
        /// </summary>
        internal static T Next<T>(BlockingCollection<T> events)
        {
            T item;
            Assert.True(events.TryTake(out item, 5000), "Event tidak datang dalam 5 detik.");
            return item;
        }

        /// <summary>
        /// Reads one frame as the server writes it: a 4-byte little-endian Int32 length, then that
        /// many bytes. For example, 03 00 00 00 is followed by three payload bytes. The
        /// BinaryReader is not disposed, because disposing it would also close the client's stream.
        /// </summary>
        private static byte[] ReadFrame(TcpClient raw)
        {
            var reader = new BinaryReader(raw.GetStream());
            return reader.ReadBytes(reader.ReadInt32());
        }

        [Fact]
        public async Task ServerSeesClientsComeAndGo()
        {
            var server = new TcpRpcServer(46001);
            var connected = new BlockingCollection<string>();
            var disconnected = new BlockingCollection<string>();
            server.OnClientConnected += connected.Add;
            server.OnClientDisconnected += disconnected.Add;
            server.Start();

            var client = new TcpRpcClient();
            // A finished connect does not mean the server has raised its event yet, so the IP is
            // taken from the event queue.
            await client.ConnectAsync("127.0.0.1", 46001);
            Assert.Equal("127.0.0.1", Next(connected));
            client.Disconnect();
            Assert.Equal("127.0.0.1", Next(disconnected));

            // Panjang frame di atas 10 MB memutus koneksi
            using (var raw = new TcpClient("127.0.0.1", 46001))
            {
                Next(connected);
                // Writes only a length prefix. 10485761 is 10 × 1024 × 1024 + 1, one byte over the
                // limit, and no payload follows, so the server has to drop the connection on the
                // length alone.
                raw.GetStream().Write(BitConverter.GetBytes(10485761), 0, 4);
                Assert.Equal("127.0.0.1", Next(disconnected));
                raw.GetStream().ReadTimeout = 5000;
                // Read returning 0 means the server closed its end. The 5000 ms timeout turns a
                // still-open socket into an IOException rather than a hang.
                Assert.Equal(0, raw.GetStream().Read(new byte[1], 0, 1));
            }
            server.Stop();
        }

        [Fact]
        public async Task ServerReceivesJsonAndRawFrames()
        {
            var server = new TcpRpcServer(46002);
            var messages = new BlockingCollection<string>();
            var raws = new BlockingCollection<byte[]>();
            // The sender's IP is prefixed so one assertion checks both the address and the
            // payload.
            server.OnMessageReceived += (ip, json) => messages.Add(ip + " " + json);
            server.OnRawBufferReceived += (ip, bytes) => raws.Add(bytes);
            server.Start();

            var client = new TcpRpcClient();
            await client.ConnectAsync("127.0.0.1", 46002);
            // Three sends on one connection. They must arrive in order: the JSON string at
            // OnMessageReceived, and both byte arrays unchanged at OnRawBufferReceived, including
            // one that does not begin like the first frame.
            await client.SendAsync("{\"Type\":2}");
            await client.SendRawAsync(new byte[] { 0x52, 0x46, 1, 2 });
            await client.SendRawAsync(Encoding.ASCII.GetBytes("BF!"));

            Assert.Equal("127.0.0.1 {\"Type\":2}", Next(messages));
            Assert.Equal(new byte[] { 0x52, 0x46, 1, 2 }, Next(raws));
            Assert.Equal("BF!", Encoding.ASCII.GetString(Next(raws)));
            client.Disconnect();
            server.Stop();
        }

        [Fact]
        public async Task ServerSendsToOneComputerOnly()
        {
            var server = new TcpRpcServer(46003);
            var connected = new BlockingCollection<string>();
            server.OnClientConnected += connected.Add;
            server.Start();

            var client = new TcpRpcClient();
            var messages = new BlockingCollection<string>();
            var raws = new BlockingCollection<byte[]>();
            client.OnMessageReceived += messages.Add;
            client.OnRawBufferReceived += raws.Add;
            await client.ConnectAsync("127.0.0.1", 46003);
            using (var other = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
            {
                other.Connect("127.0.0.1", 46003);
                other.GetStream().ReadTimeout = 5000;
                // The two connect events may come in either order, so the SortedSet orders them.
                // Two equal addresses would collapse into one entry and fail the comparison.
                Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, new SortedSet<string> { Next(connected), Next(connected) });

                await server.SendToClientAsync("127.0.0.1", "untuk-1");
                // An address with no connected client must complete without throwing and deliver
                // nothing.
                await server.SendToClientAsync("127.0.0.9", "untuk-tidak-ada");
                await server.SendRawAsync("127.0.0.2", new byte[] { 0x52, 0x46, 2 });
                // An empty address is expected to reach every connected client.
                await server.SendToClientAsync("", "untuk-semua");

                // The raw socket's first frame must be the one sent to its own address, which
                // shows that untuk-1 was not delivered to it.
                Assert.Equal(new byte[] { 0x52, 0x46, 2 }, ReadFrame(other));
                Assert.Equal("untuk-semua", Encoding.UTF8.GetString(ReadFrame(other)));
                Assert.Equal("untuk-1", Next(messages));
                Assert.Equal("untuk-semua", Next(messages));
                // Checked after the later broadcast has arrived on this client, so a raw frame
                // sent to the wrong address would already be here.
                Assert.Empty(raws);
            }
            client.Disconnect();
            server.Stop();
        }

        [Fact]
        public async Task ServerBroadcastsStopsAndStartsAgain()
        {
            var server = new TcpRpcServer(46004);
            var connected = new BlockingCollection<string>();
            server.OnClientConnected += connected.Add;
            server.Start();

            var received = new BlockingCollection<string>();
            var disconnected = new BlockingCollection<string>();
            var clients = new[] { new TcpRpcClient(), new TcpRpcClient() };
            foreach (var client in clients)
            {
                client.OnMessageReceived += received.Add;
                client.OnRawBufferReceived += bytes => received.Add(Encoding.ASCII.GetString(bytes));
                await client.ConnectAsync("127.0.0.1", 46004);
                // Subscribed after connecting, so only disconnects caused by the server stopping
                // are counted.
                client.OnDisconnected += () => disconnected.Add("putus");
                Next(connected);
            }

            await server.BroadcastAsync("semua");
            await server.BroadcastRawAsync(Encoding.ASCII.GetBytes("BF-semua"));
            // Arrival order across the two clients is not fixed, so the four strings are sorted
            // before comparing. Each client must get one text broadcast and one raw broadcast.
            Assert.Equal(new[] { "BF-semua", "BF-semua", "semua", "semua" }, new[] { Next(received), Next(received), Next(received), Next(received) }.OrderBy(s => s));

            // Stopping the server must close both client connections, each raising OnDisconnected.
            server.Stop();
            Next(disconnected);
            Next(disconnected);
            Assert.False(clients[0].IsConnected || clients[1].IsConnected);

            // Start must work again on the same port after Stop, and a client that was dropped
            // must be able to reconnect.
            server.Start();
            await clients[0].ConnectAsync("127.0.0.1", 46004);
            Assert.Equal("127.0.0.1", Next(connected));
            clients[0].Disconnect();
            server.Stop();
        }

        [Fact]
        public async Task ClientConnectsDisconnectsAndConnectsAgain()
        {
            var server = new TcpRpcServer();
            var connected = new BlockingCollection<string>();
            server.OnClientConnected += connected.Add;
            server.Start();

            var client = new TcpRpcClient();
            var opened = new BlockingCollection<string>();
            var closed = new BlockingCollection<string>();
            var messages = new BlockingCollection<string>();
            var handlerBusy = new ManualResetEventSlim();
            client.OnConnected += () => opened.Add("terhubung");
            client.OnDisconnected += () => closed.Add("putus");
            // The handler blocks on handlerBusy for up to 5000 ms, keeping the first connection's
            // read loop inside the handler.
            client.OnMessageReceived += json => { messages.Add(json); handlerBusy.Wait(5000); };
            await client.ConnectAsync("127.0.0.1");
            Next(opened);
            Next(connected);

            // Loop baca koneksi pertama masih di handler saat klien putus dan terhubung lagi
            await server.BroadcastAsync("pertama");
            Assert.Equal("pertama", Next(messages));
            client.Disconnect();
            Next(closed);
            // Reconnects while the old loop is still blocked. Once handlerBusy is set, that loop
            // resumes on a closed connection and must leave the new one working, which the
            // broadcast and IsConnected check below confirm.
            await client.ConnectAsync("127.0.0.1");
            Next(opened);
            Next(connected);
            handlerBusy.Set();
            // Gives the released loop time to finish before the new connection is tested.
            await Task.Delay(300);

            await server.BroadcastAsync("halo lagi");
            Assert.Equal("halo lagi", Next(messages));
            Assert.True(client.IsConnected);
            client.Disconnect();
            server.Stop();
        }

        [Fact]
        public async Task ClientConnectTimesOutOrIsRefused()
        {
            // Listener dengan backlog penuh: SYN berikutnya tidak dijawab
            using (var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                listener.Bind(new IPEndPoint(IPAddress.Loopback, 46005));
                // Accept is never called, so connections stay queued. The three fillers are
                // started without awaiting, and the delay lets them take up the queue.
                listener.Listen(0);
                var fillers = new List<TcpClient>();
                for (int i = 0; i < 3; i++)
                {
                    var filler = new TcpClient();
                    _ = filler.ConnectAsync("127.0.0.1", 46005);
                    fillers.Add(filler);
                }
                await Task.Delay(300);

                var client = new TcpRpcClient();
                // The 300 ms timeout shows up in the message as 0.3s, together with host and port.
                var error = await Assert.ThrowsAsync<TimeoutException>(() => client.ConnectAsync("127.0.0.1", 46005, 300));
                Assert.Equal("Koneksi TCP ke 127.0.0.1:46005 Waktu Habis (0.3s).", error.Message);
                fillers.ForEach(filler => filler.Close());
            }
            // Nothing listens on 46006, so the failure must surface as a SocketException or a
            // subclass rather than a TimeoutException.
            await Assert.ThrowsAnyAsync<SocketException>(() => new TcpRpcClient().ConnectAsync("127.0.0.1", 46006, 2000));
        }

        [Fact]
        public async Task ClientReceivesJsonAndRawFrames()
        {
            var server = new TcpRpcServer(46007);
            var connected = new BlockingCollection<string>();
            server.OnClientConnected += connected.Add;
            server.Start();

            var client = new TcpRpcClient();
            var messages = new BlockingCollection<string>();
            var raws = new BlockingCollection<byte[]>();
            client.OnMessageReceived += messages.Add;
            client.OnRawBufferReceived += raws.Add;
            await client.ConnectAsync("127.0.0.1", 46007);
            // Waiting for the server's connect event ensures the server can address this client by
            // IP before sending.
            Next(connected);

            await server.SendToClientAsync("127.0.0.1", "{\"Command\":1}");
            await server.SendRawAsync("127.0.0.1", new byte[] { 0x42, 0x46, 7 });
            Assert.Equal("{\"Command\":1}", Next(messages));
            // The server-to-client direction of the earlier test: the JSON reaches
            // OnMessageReceived and the byte array arrives unchanged as raw.
            Assert.Equal(new byte[] { 0x42, 0x46, 7 }, Next(raws));
            client.Disconnect();
            server.Stop();
        }
    }
}
