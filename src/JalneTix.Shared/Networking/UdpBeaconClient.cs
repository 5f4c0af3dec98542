/*
 * Runs a background UDP presence service for a client machine. One loop listens on the configured
 * port for admin datagrams, and a second loop broadcasts a status report to port+1 every 2.5
 * seconds. Incoming text is sorted by substring checks into pings and commands. Pings raise
 * discovery, license-key and printer events and get a reply sent to the sender's address on
 * port+1. Commands are deserialized and raised as an event. Replies and heartbeats are built from
 * the same shared fields, set through UpdateStatus and the properties, and Stop cancels both loops
 * through one shared token source.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using JalneTix.Shared.Models;

namespace JalneTix.Shared.Networking
{
    public class UdpBeaconClient
    {
        private readonly int _port;
        /// <summary>
        /// Replaced on each Start; Stop only cancels it and leaves the old instance in place.
        /// </summary>
        private CancellationTokenSource _cts;
        
        /// <summary>
        /// Sent as-is in replies and heartbeats until UpdateStatus changes it; the URL starts
        /// empty.
        /// </summary>
        private string _currentStatus = "Ready";
        private string _currentUrl = string.Empty;
        // Paksa panjang maksimum agar JavaScriptSerializer tidak membatasi string JSON (mis. daftar PrinterInfo)
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        
        /// <summary>
        /// Raised on a thread-pool thread from the listener loop, so handlers that touch UI state
        /// must marshal themselves.
        /// </summary>
        public event Action<IPEndPoint> OnAdminDiscovered;
        public event Action<CommandMessage> OnCommandReceived;
        private string _labName = "Belum Diatur";
        public string LabName
        {
            get => _labName;
            // Null or empty assignments are ignored, so the lab name keeps its previous value,
            // initially the default.
            set { if (!string.IsNullOrEmpty(value)) _labName = value; }
        }

        /// <summary>
        /// Only the caller sets this; a key arriving in a ping raises OnLicenseKeyReceived but is
        /// not stored here.
        /// </summary>
        public string LicenseKey { get; set; }
        public event Action<string> OnLicenseKeyReceived;
        
        /// <summary>
        /// Stays null until a ping carries at least one printer, and an empty list never clears it.
        /// </summary>
        public List<PrinterInfo> LastAvailablePrinters { get; private set; }
        public event Action<List<PrinterInfo>> OnPrintersReceived;

        public UdpBeaconClient(int port)
        {
            _port = port;
        }

        /// <summary>
        /// With the default port, replies and heartbeats go to 45455.
        /// </summary>
        public UdpBeaconClient() : this(45454) { }

        /// <summary>
        /// Takes effect on the next reply or heartbeat, because both read these fields when they
        /// build their message.
        /// </summary>
        public void UpdateStatus(string status, string currentUrl)
        {
            _currentStatus = status;
            _currentUrl = currentUrl;
        }

        public void Start()
        {
            // Cancels loops from any earlier Start before new ones are launched.
            Stop();
            _cts = new CancellationTokenSource();
            // Neither task is awaited, so Start returns immediately.
            Task.Run(() => ListenForPingsAsync(_cts.Token));
            Task.Run(() => SendHeartbeatBroadcastLoopAsync(_cts.Token));
        }

        public void Stop()
        {
            if (_cts != null)
            {
                _cts.Cancel();
            }
        }

        /// <summary>
        /// Membuka UDP Client untuk mendengarkan Ping dari Admin secara terus menerus.
        /// </summary>
        private async Task ListenForPingsAsync(CancellationToken token)
        {
            using (var udpClient = new UdpClient())
            {
                // Must be set before Bind so that another socket on this machine can share the
                // port.
                udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, _port));

                // The token is only checked between datagrams, and ReceiveAsync takes no token, so
                // after Stop the loop ends once the next datagram arrives.
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        var result = await udpClient.ReceiveAsync();
                        string message = Encoding.UTF8.GetString(result.Buffer);

                        if (string.IsNullOrEmpty(message)) continue;
                        
                        // Pings are tested first, so a command whose text contains "Ping" or
                        // "AvailablePrinters" is handled as a ping and never reaches
                        // OnCommandReceived.
                        if (message.Contains("\"Type\":0") || message.Contains("\"type\":0") || message.Contains("\"Type\": 0") || message.Contains("Ping") || message.Contains("AvailablePrinters"))
                        {
                            // Raised before parsing, so a sender is reported even if its JSON then
                            // fails to deserialize; that failure lands in the catch-all and skips
                            // the reply.
                            OnAdminDiscovered?.Invoke(result.RemoteEndPoint);
                            
                            var ping = _serializer.Deserialize<PingMessage>(message);
                            if (ping != null)
                            {
                                if (!string.IsNullOrEmpty(ping.LicenseKey))
                                {
                                    OnLicenseKeyReceived?.Invoke(ping.LicenseKey);
                                }
                                // A null or empty printer list leaves LastAvailablePrinters
                                // unchanged.
                                if (ping.AvailablePrinters != null && ping.AvailablePrinters.Count > 0)
                                {
                                    LastAvailablePrinters = ping.AvailablePrinters;
                                    OnPrintersReceived?.Invoke(ping.AvailablePrinters);
                                }
                            }
                            
                            // Handlers above run synchronously first, so a status they set via
                            // UpdateStatus appears in this reply.
                            await SendPongAsync(result.RemoteEndPoint);
                        }
                        else if (message.Contains("\"Type\":2") || message.Contains("\"type\":2") || message.Contains("\"Type\": 2") || message.Contains("\"type\": 2") || message.Contains("\"Command\":") || message.Contains("\"command\":") || message.Contains("\"Command\""))
                        {
                            var cmd = _serializer.Deserialize<CommandMessage>(message);
                            if (cmd != null)
                            {
                                OnCommandReceived?.Invoke(cmd);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Only exceptions of this type end the loop; every other exception is
                        // swallowed and listening continues.
                        break;
                    }
                    catch
                    {
                        // Ignore errors (e.g. invalid JSON)
                    }
                }
            }
        }

        /// <summary>
        /// Mengirim balasan (Pong) ke IP Admin.
        /// </summary>
        private async Task SendPongAsync(IPEndPoint adminEndPoint)
        {
            try
            {
                // A fresh unbound client is used per reply, so the operating system picks the
                // source port.
                using (var udpClient = new UdpClient())
                {
                    var pong = new PongMessage
                    {
                        ComputerName = Environment.MachineName,
                        IpAddress = GetLocalIpAddress(),
                        Status = _currentStatus,
                        CurrentUrl = _currentUrl,
                        Version = "1.8.4",
                        LabName = _labName,
                        LicenseKey = this.LicenseKey
                    };

                    string json = _serializer.Serialize(pong);
                    byte[] data = Encoding.UTF8.GetBytes(json);

                    // Port Admin Aktif berada di port _port + 1
                    var destination = new IPEndPoint(adminEndPoint.Address, _port + 1);
                    // Goes to the sender's address but on the fixed port _port + 1, not the port
                    // the ping came from.
                    await udpClient.SendAsync(data, data.Length, destination);
                }
            }
            catch
            {
                // Abaikan jika gagal kirim balasan
            }
        }

        private async Task SendHeartbeatBroadcastLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using (var udpClient = new UdpClient())
                    {
                        // Required before sending to a broadcast address.
                        udpClient.EnableBroadcast = true;
                        
                        var pong = new PongMessage
                        {
                            ComputerName = Environment.MachineName,
                            IpAddress = GetLocalIpAddress(),
                            Status = _currentStatus,
                            CurrentUrl = _currentUrl,
                            Version = "1.9.0",
                            LabName = _labName,
                            LicenseKey = this.LicenseKey
                        };

                        string json = _serializer.Serialize(pong);
                        byte[] data = Encoding.UTF8.GetBytes(json);

                        // 1. Primary / Global Broadcast Address (255.255.255.255)
                        var broadcastDestination = new IPEndPoint(IPAddress.Broadcast, _port + 1);
                        // If this send throws, the outer catch skips all subnet sends for this
                        // round.
                        await udpClient.SendAsync(data, data.Length, broadcastDestination);

                        // 2. Subnet-Specific Broadcast Addresses
                        var subnetBroadcasts = GetSubnetBroadcastAddresses();
                        foreach (var subnetIp in subnetBroadcasts)
                        {
                            // Each subnet send has its own try, so one failing address does not
                            // stop the rest.
                            try
                            {
                                var subnetDestination = new IPEndPoint(subnetIp, _port + 1);
                                await udpClient.SendAsync(data, data.Length, subnetDestination);
                            }
                            catch { }
                        }
                    }
                }
                catch
                {
                    // Ignore errors
                }
                // Outside the try: cancelling during this wait throws TaskCanceledException out of
                // the loop, which ends the task.
                await Task.Delay(2500, token);
            }
        }

        private List<IPAddress> GetSubnetBroadcastAddresses()
        {
            var broadcasts = new List<IPAddress>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Down and loopback interfaces yield no useful broadcast address.
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) 
                        continue;
                        
                    foreach (var address in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            byte[] ipBytes = address.Address.GetAddressBytes();
                            // An address without a reported mask is treated as a /24 network.
                            byte[] maskBytes = address.IPv4Mask != null ? address.IPv4Mask.GetAddressBytes() : new byte[] { 255, 255, 255, 0 };
                            byte[] broadcastBytes = new byte[4];
                            for (int i = 0; i < 4; i++)
                            {
                                broadcastBytes[i] = (byte)(ipBytes[i] | ~maskBytes[i]);
                            }
                            // Interfaces on the same subnet add the same address again, and each
                            // copy is sent separately.
                            broadcasts.Add(new IPAddress(broadcastBytes));
                        }
                    }
                }
            }
            catch { }
            // An exception during enumeration returns whatever was collected so far, possibly
            // nothing, leaving only the global broadcast.
            return broadcasts;
        }

        private string GetLocalIpAddress()
        {
            try
            {
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var ni in networkInterfaces)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        var properties = ni.GetIPProperties();
                        foreach (var address in properties.UnicastAddresses)
                        {
                            if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                // Returns the first IPv4 address of the first up, non-loopback
                                // interface in the order the system enumerates them.
                                return address.Address.ToString();
                            }
                        }
                    }
                }
            }
            catch
            {
                // Handle can't retrieve IP
            }
            // Used when no such address exists or enumeration throws.
            return "127.0.0.1";
        }
    }
}
