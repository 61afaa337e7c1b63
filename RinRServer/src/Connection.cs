/*
 * Accepts TCP clients on one port and runs a reader thread for each client. That thread registers
 * the client by remote port, has Communication open queues for it and passes each line on until
 * the stream ends or fails. SendMessage writes a line to a registered client, and CloseConnection
 * closes and unregisters it; LOCK guards registration and removal.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RinRServer
{
    class Connection
    {
        private int _myPort;
        private Communication _comm;

        private readonly TcpListener _tcpListener;
        /// <summary>
        /// The dictionary is keyed by the remote port alone, so of two clients using the same port
        /// from different addresses the second is closed.
        /// </summary>
        public Dictionary<int, TcpClient> _connections = new Dictionary<int, TcpClient>();
        private object LOCK = new object();

        public Connection(int myPort, Communication comm)
        {
            _comm = comm;
            _myPort = myPort;

            _tcpListener = new TcpListener(IPAddress.Any, myPort);
            Debug.Write("Listener started on port " + myPort);

            // The accept loop runs on its own thread, so the listener starts there after the
            // constructor returns.
            new Thread(ListenForClients).Start();
        }

        void ListenForClients()
        {
            _tcpListener.Start();

            try
            {
                while (true)
                {
                    // Blocks until a client connects. Any exception ends the loop, and no further
                    // clients are accepted after that.
                    TcpClient client = _tcpListener.AcceptTcpClient();
                    new Thread(ReceiveMessages).Start(client);
                }
            }
            catch
            {
                Debug.Write("Error while listening.");
            }
        }

        /// <summary>
        /// Both paths inside the try return true, so false comes only from an exception.
        /// </summary>
        public bool OpenConnection(int otherPort)
        {
            try
            {
                lock (LOCK)
                {
                    if (!_connections.ContainsKey(otherPort))
                    {
                        Debug.Write("Connection to " + otherPort + " opened.");
                        return true;
                    }
                }
            return true;
            }
            catch
            {
                Debug.Write("Error opening connection to " + otherPort + ".");
                return false;
            }
        }

        void ReceiveMessages(object client)
        {
            var reader = new StreamReader(((TcpClient)client).GetStream());

            var ip = ((IPEndPoint) (((TcpClient) client).Client.RemoteEndPoint)).Address;
            var port = ((IPEndPoint)(((TcpClient)client).Client.RemoteEndPoint)).Port;

            lock (LOCK)
                if (!_connections.TryAdd(port, ((TcpClient)client)))
                {
                    ((TcpClient)client).Close();
                    return;
                }

            // Registration comes before the queues exist, which is why Communication retries while
            // a port is registered but has no queue.
            _comm.OpenConnection(new IPEndPoint(ip, port));

            while (true)
            {
                try
                {
                    // ReadLine returns null once the client closes the stream; null and an empty
                    // line both end the loop.
                    string message = reader.ReadLine();

                    if (!string.IsNullOrEmpty(message))
                    {
                        // ReceiveMessage runs on this thread, so its waits delay reading the next
                        // line.
                        _comm.ReceiveMessage(port, message);
                        Debug.Write("RECEIVED " + port + ": " + message);
                    }
                    else
                    {
                        Debug.Write("Connection to " + port + " closed.");
                        break;
                    }
                }
                catch
                {
                    Debug.Write("Connection to " + port + " broke.");
                    break;
                }
            }
            // This may run after Communication.CloseConnection has already closed the client, and
            // the key check then returns at once.
            CloseConnection(port);
        }

        public void SendMessage(int otherPort, string message)
        {
            try
            {
                // A new writer wraps the stream on each call, and AutoFlush sends the line before
                // the method returns. An unknown port throws KeyNotFoundException, which the catch
                // logs.
                var writer = new StreamWriter(_connections[otherPort].GetStream()) {AutoFlush = true};
                writer.WriteLine(message);

                Debug.Write("SENT " + otherPort + ": " + message);
            }
            catch
            {
                Debug.Write("No connection to " + otherPort + ".");
            }
        }

        public void CloseConnection(int otherPort)
        {
            lock(LOCK)
            {
                if (!_connections.ContainsKey(otherPort)) return;
                _connections[otherPort].Close();
                _connections.Remove(otherPort);
            }
        }


    }
}
