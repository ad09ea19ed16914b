// Stand-in for the VPN app SDK's client pipe (IPC.Client.Lib.ClientPipe), which is not served.
// It talks to the VPN app over a local named pipe, one JSON message per line: commands go out as
// {"Command","SessionID","Params"}, answers come back as IpcStatusLogger JSON. The real SDK
// encrypts the messages after a key handshake with the app; this stand-in sends them as they are
// and counts the handshake done once the pipe is open. With no VPN app listening the connection
// fails and HandshakeFailed is raised.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using IPC.Client.Lib.Models;
using IPC.Core.Models;
using Newtonsoft.Json;

namespace IPC.Client.Lib
{
    public class ClientPipe
    {
        public static string PipeName = "IPC.Core.VPNAppPipe";
        public static int ConnectTimeoutMilliseconds = 5000;

        private NamedPipeClientStream _pipe;
        private StreamWriter _writer;
        private readonly object _writeLock = new object();

        public event EventHandler<EventArgs> Connected;
        public event EventHandler<EventArgs> Disconnected;
        public event EventHandler<EventArgs> HandshakeCompleted;
        public event EventHandler<Exception> HandshakeFailed;
        public event EventHandler<MessageEventArgs> MessageReceived;

        public bool IsConnected { get; set; }
        public bool IsReconnecting { get; set; }

        /// <summary>
        /// Opens the pipe on a worker and starts reading. reconnect marks a reconnection attempt.
        /// </summary>
        public Task ConnectAsync(bool reconnect)
        {
            IsReconnecting = reconnect;
            return Task.Run(() =>
            {
                try
                {
                    _pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                    _pipe.Connect(ConnectTimeoutMilliseconds);
                    _writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true };
                    IsConnected = true;
                    Connected?.Invoke(this, EventArgs.Empty);
                    HandshakeCompleted?.Invoke(this, EventArgs.Empty);
                    Task.Run(() => _readLoop(_pipe));
                }
                catch (Exception ex)
                {
                    IsConnected = false;
                    HandshakeFailed?.Invoke(this, ex);
                }
                finally
                {
                    IsReconnecting = false;
                }
            });
        }

        /// <summary>
        /// Sends one command; false when the pipe is not open or the write fails.
        /// </summary>
        public bool SendEncryptedMessage(string command, string sessionID, Params param)
        {
            try
            {
                string json = JsonConvert.SerializeObject(new { Command = command, SessionID = sessionID, Params = param });
                lock (_writeLock)
                {
                    if (_writer == null || !IsConnected)
                    {
                        return false;
                    }
                    _writer.WriteLine(json);
                }
                return true;
            }
            catch (Exception)
            {
                _onDisconnected();
            }
            return false;
        }

        public void ClosePipe()
        {
            lock (_writeLock)
            {
                try
                {
                    _pipe?.Dispose();
                }
                catch (Exception)
                {
                    // Closing a broken pipe throws; it is closed either way.
                }
                _pipe = null;
                _writer = null;
            }
            IsConnected = false;
        }

        private void _readLoop(NamedPipeClientStream pipe)
        {
            try
            {
                using (StreamReader reader = new StreamReader(pipe, Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length > 0)
                        {
                            MessageReceived?.Invoke(this, new MessageEventArgs(line));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A read error ends the connection like the app closing it.
            }
            _onDisconnected();
        }

        private void _onDisconnected()
        {
            bool wasConnected = IsConnected;
            IsConnected = false;
            if (wasConnected)
            {
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
