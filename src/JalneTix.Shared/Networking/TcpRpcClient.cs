/*
 * Connects to a TCP server, then runs a background loop that reads length-prefixed frames and
 * raises an event for each one. It sends frames in the same format. Every frame is a 4-byte Int32
 * length followed by that many body bytes. The connection, the stream and the cancellation source
 * are shared by connect, the read loop and both send methods. Each new connect first tears down
 * the previous one.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalneTix.Shared.Networking
{
    public class TcpRpcClient
    {
        /// <summary>
        /// These three fields are replaced on every connect and nulled by Disconnect (the token
        /// source is cancelled but kept).
        /// </summary>
        private TcpClient _client;
        private CancellationTokenSource _cts;
        private NetworkStream _stream;

        public event Action<string> OnMessageReceived;
        public event Action<byte[]> OnRawBufferReceived;
        public event Action OnConnected;
        public event Action OnDisconnected;

        public bool IsConnected => _client != null && _client.Connected;

        // ASYNC CONNECTION LOGIC WITH TIMEOUT
        public async Task ConnectAsync(string serverIp, int port, int timeoutMs = 2500)
        {
            // Cancels any earlier read loop before its fields are overwritten, and raises
            // OnDisconnected even when nothing was connected.
            Disconnect();
            _cts = new CancellationTokenSource();

            try 
            {
                _client = new TcpClient();
                
                Task connectTask = _client.ConnectAsync(serverIp, port);
                Task timeoutTask = Task.Delay(timeoutMs, _cts.Token);

                Task finishedTask = await Task.WhenAny(connectTask, timeoutTask);
                if (finishedTask == timeoutTask)
                {
                    Disconnect();
                    // For example, timeoutMs 2500 prints as "2.5".
                    throw new TimeoutException(string.Format("Koneksi TCP ke {0}:{1} Waktu Habis ({2}s).", serverIp, port, (timeoutMs / 1000.0).ToString("0.0")));
                }

                // Awaiting the finished task rethrows connection errors such as a refused
                // connection, which the catch below handles.
                await connectTask;
                _stream = _client.GetStream();

                OnConnected?.Invoke();
                _ = Task.Run(() => ReadLoopAsync(_cts.Token));
            }
            catch 
            {
                // On timeout, Disconnect has already run once, so OnDisconnected fires twice.
                Disconnect();
                throw;
            }
        }

        public async Task ConnectAsync(string serverIp)
        {
            await ConnectAsync(serverIp, 45455, 2500);
        }

        public void Disconnect()
        {
            if (_cts != null) _cts.Cancel();
            // The synchronous ReadInt32 in the loop does not observe the token, so closing the
            // stream is what makes a blocked read throw and end the loop.
            try { if (_stream != null) _stream.Close(); } catch { }
            try { if (_client != null) _client.Close(); } catch { }
            _client = null;
            _stream = null;
            OnDisconnected?.Invoke();
        }

        private async Task ReadLoopAsync(CancellationToken token)
        {
            if (_stream == null) return;

            using (BinaryReader reader = new BinaryReader(_stream, Encoding.UTF8, leaveOpen: true))
            {
                while (!token.IsCancellationRequested && IsConnected)
                {
                    try
                    {
                        int length = reader.ReadInt32();
                        // A bad length ends the loop, because the stream can no longer be
                        // re-aligned to frame boundaries.
                        if (length <= 0 || length > 10485760) break;

                        // ReadBytes returns fewer bytes if the stream ends, and that shorter
                        // buffer is still dispatched.
                        byte[] buffer = reader.ReadBytes(length);

                        // Frames tagged "RF" or "BF" are passed on as raw bytes
                        if (buffer.Length >= 2 && 
                           ((buffer[0] == 0x52 && buffer[1] == 0x46) || (buffer[0] == 0x42 && buffer[1] == 0x46)))
                        {
                            OnRawBufferReceived?.Invoke(buffer);
                        }
                        else
                        {
                            string jsonPayload = Encoding.UTF8.GetString(buffer);
                            OnMessageReceived?.Invoke(jsonPayload);
                        }
                    }
                    catch { break; }
                }
            }
            // Only a loop that ended on its own, through a remote close, a bad length or an error,
            // disconnects here; after cancellation, Disconnect has already run.
            if (!token.IsCancellationRequested) Disconnect();
        }

        public async Task SendAsync(string json)
        {
            // Unsent messages and write errors are dropped silently, so callers get no failure
            // signal.
            if (_stream == null || !IsConnected) return;
            try {
                byte[] body = Encoding.UTF8.GetBytes(json);
                // The prefix counts bytes, not characters: "é" encodes to 2 bytes, giving length
                // 2.
                byte[] len = BitConverter.GetBytes(body.Length);
                await _stream.WriteAsync(len, 0, len.Length);
                await _stream.WriteAsync(body, 0, body.Length);
                await _stream.FlushAsync();
            } catch { }
        }

        public async Task SendRawAsync(byte[] payload)
        {
            if (_stream == null || !IsConnected) return;
            try {
                byte[] len = BitConverter.GetBytes(payload.Length);
                await _stream.WriteAsync(len, 0, len.Length);
                await _stream.WriteAsync(payload, 0, payload.Length);
                await _stream.FlushAsync();
            } catch { }
        }
    }
}
