/*
 * Runs a TCP server that accepts any number of clients and reads length-prefixed frames from each
 * one, raising events for them. It also writes frames back, either to one address or to all
 * clients. Start launches a background accept loop; each accepted connection is stored under a
 * fresh GUID key and served by its own read loop until a read fails or the shared cancellation
 * token fires. The send and broadcast methods walk a snapshot of that same dictionary, so handlers
 * and senders all share it concurrently. Events report only the remote IP address, never the
 * connection key.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalneTix.Shared.Networking
{
    public class TcpRpcServer
    {
        private readonly int _port;
        private TcpListener _listener;
        private CancellationTokenSource _cts;

        public event Action<string, string> OnMessageReceived;
        public event Action<string, byte[]> OnRawBufferReceived;
        public event Action<string> OnClientConnected;
        public event Action<string> OnClientDisconnected;

        /// <summary>
        /// Keyed by a GUID string rather than by address, so two connections from the same host are
        /// both tracked; entries are added by the accept loop and removed by each handler or by
        /// Stop.
        /// </summary>
        private readonly ConcurrentDictionary<string, TcpClient> _connectedClients = new ConcurrentDictionary<string, TcpClient>();

        public TcpRpcServer(int port)
        {
            _port = port;
        }
        
        public TcpRpcServer() : this(45455) { }

        public void Start()
        {
            // Stopping first cancels the previous loops and closes the old listener and clients,
            // so a second Start rebinds the port instead of leaving two listeners running.
            Stop();
            _cts = new CancellationTokenSource();

            _listener = new TcpListener(IPAddress.Any, _port);
            
            try {
                // Enable Address Reuse
                _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            } catch { }

            _listener.Start();

            // Start returns once the listener is bound, so bind errors surface from Start itself
            // while accept errors stay inside the background loop.
            Task.Run(() => AcceptClientsAsync(_cts.Token));
        }

        public void Stop()
        {
            if (_cts != null)
                _cts.Cancel();
            if (_listener != null)
                _listener.Stop();
                
            foreach (var client in _connectedClients.Values) {
                try { client.Close(); } catch { }
            }
            _connectedClients.Clear();
        }

        private async Task AcceptClientsAsync(CancellationToken token)
        {
            // After Stop, the pending accept throws on the stopped listener; the general catch
            // continues, and this token check then ends the loop.
            while (!token.IsCancellationRequested && _listener != null)
            {
                try
                {
                    var tcpClient = await _listener.AcceptTcpClientAsync();
                    var connId = Guid.NewGuid().ToString();
                    // Only the address is kept, so event consumers cannot tell two connections
                    // from one host apart.
                    var clientIp = ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address.ToString();

                    _connectedClients[connId] = tcpClient;
                    if (OnClientConnected != null) OnClientConnected(clientIp);

                    // Cancellation is only checked between frames; a read blocked on a socket ends
                    // when Stop closes the client.
                    _ = Task.Run(() => HandleClientAsync(connId, clientIp, tcpClient, token));
                }
                catch (OperationCanceledException) { break; }
                catch (Exception) { continue; }
            }
        }

        private async Task HandleClientAsync(string connId, string clientIp, TcpClient tcpClient, CancellationToken token)
        {
            using (var stream = tcpClient.GetStream())
            using (var reader = new System.IO.BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
            {
                while (!token.IsCancellationRequested && tcpClient.Connected)
                {
                    try
                    {
                        // Each frame is a 4-byte Int32 length followed by that many bytes, for
                        // example a prefix of 12 and then 12 payload bytes; a zero, negative or
                        // oversized length closes the connection instead of skipping the frame.
                        int msgLen = reader.ReadInt32();
                        if (msgLen <= 0 || msgLen > 10485760) break; // 10MB DOS Shield

                        byte[] buffer = reader.ReadBytes(msgLen);
                        
                        // Check for raw frame markers ("RF" or "BF")
                        bool isRaw = buffer.Length >= 2 && 
                                     ((buffer[0] == 0x52 && buffer[1] == 0x46) || 
                                      (buffer[0] == 0x42 && buffer[1] == 0x46));
                                      
                        // Raw frames are passed on whole, with the two marker bytes still
                        // included.
                        if (isRaw)
                        {
                            if (OnRawBufferReceived != null) OnRawBufferReceived(clientIp, buffer);
                        }
                        else
                        {
                            string json = Encoding.UTF8.GetString(buffer);
                            if (OnMessageReceived != null) OnMessageReceived(clientIp, json);
                        }
                    }
                    catch { break; }
                }
            }

            // Reached on any read failure, including the remote side closing, because the catch
            // breaks out of the loop.
            _connectedClients.TryRemove(connId, out _);
            if (OnClientDisconnected != null) OnClientDisconnected(clientIp);
        }

        public async Task SendToClientAsync(string clientIp, string json)
        {
            // Taking a snapshot keeps connections that are added or removed during the awaits from
            // disturbing the iteration.
            var targets = _connectedClients.ToArray();
            foreach (var kvp in targets)
            {
                // Failures are swallowed per client, so one dead connection does not stop delivery
                // to the rest, and the caller gets no signal of it.
                try {
                    var client = kvp.Value;
                    if (client == null || !client.Connected) continue;

                    var remoteEP = client.Client.RemoteEndPoint as IPEndPoint;
                    // Because && binds tighter than ||, a null or empty clientIp skips the address
                    // test: with three clients and clientIp "", three frames are written.
                    // Otherwise every connection from that address receives the frame.
                    if (remoteEP == null || remoteEP.Address.ToString() != clientIp && !string.IsNullOrEmpty(clientIp)) continue;

                    // The prefix counts UTF-8 bytes rather than characters, so "é" is sent with
                    // length 2, matching what HandleClientAsync reads.
                    byte[] payloadBytes = Encoding.UTF8.GetBytes(json);
                    byte[] lenBytes = BitConverter.GetBytes(payloadBytes.Length);

                    var stream = client.GetStream();
                    await stream.WriteAsync(lenBytes, 0, lenBytes.Length);
                    await stream.WriteAsync(payloadBytes, 0, payloadBytes.Length);
                    await stream.FlushAsync();
                } catch { }
            }
        }
        
        public async Task SendRawAsync(string clientIp, byte[] payload)
        {
            var targets = _connectedClients.ToArray();
            foreach (var kvp in targets)
            {
                try {
                    var client = kvp.Value;
                    if (client == null || !client.Connected) continue;

                    var remoteEP = client.Client.RemoteEndPoint as IPEndPoint;
                    if (remoteEP == null || remoteEP.Address.ToString() != clientIp && !string.IsNullOrEmpty(clientIp)) continue;

                    // The payload is sent unchanged, so its own first two bytes decide whether a
                    // reader using HandleClientAsync's test treats it as raw.
                    byte[] lenBytes = BitConverter.GetBytes(payload.Length);
                    var stream = client.GetStream();
                    await stream.WriteAsync(lenBytes, 0, lenBytes.Length);
                    await stream.WriteAsync(payload, 0, payload.Length);
                    await stream.FlushAsync();
                } catch { }
            }
        }

        /// <summary>
        /// Like SendToClientAsync with no address filter; the JSON is re-encoded for each client.
        /// </summary>
        public async Task BroadcastAsync(string json)
        {
            var targets = _connectedClients.ToArray();
            foreach (var kvp in targets) 
            {
                try {
                    var client = kvp.Value;
                    if (client == null || !client.Connected) continue;

                    byte[] payloadBytes = Encoding.UTF8.GetBytes(json);
                    byte[] lenBytes = BitConverter.GetBytes(payloadBytes.Length);

                    var stream = client.GetStream();
                    await stream.WriteAsync(lenBytes, 0, lenBytes.Length);
                    await stream.WriteAsync(payloadBytes, 0, payloadBytes.Length);
                    await stream.FlushAsync();
                } catch { }
            }
        }
        
        public async Task BroadcastRawAsync(byte[] payload)
        {
            var targets = _connectedClients.ToArray();
            foreach (var kvp in targets) 
            {
                try {
                    var client = kvp.Value;
                    if (client == null || !client.Connected) continue;

                    byte[] lenBytes = BitConverter.GetBytes(payload.Length);
                    var stream = client.GetStream();
                    await stream.WriteAsync(lenBytes, 0, lenBytes.Length);
                    await stream.WriteAsync(payload, 0, payload.Length);
                    await stream.FlushAsync();
                } catch { }
            }
        }
    }
}
