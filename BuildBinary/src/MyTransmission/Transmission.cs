/*
 * Runs a TCP server that accepts clients, reads BinaryFormatter-serialized packets from each on
 * its own background thread, and broadcasts byte arrays to every client it has heard from. The
 * listening socket, client list and lock are static, so every instance shares them and each
 * constructor call replaces them. Server_Receive must be called after the constructor and blocks
 * in its accept loop. Each receive thread buffers incoming bytes, splits them into packets with
 * DeserializeObject, and raises OnProcessPacket for each. When a client fails or closes,
 * OnClientDisconnected is raised and the socket is removed from the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace MyTransmission
{
    public class Transmission
    {
        public delegate void ProcessPacketEventHandler(Socket socket, object obj);

        public delegate void ClientConnectedEventHandler(Socket socket, object obj);

        public delegate void ClientDisconnectedEventHandler(Socket socket, object obj);

        /// <summary>
        /// Guards SocketList between the receive threads and SendAll; the constructor creates a new
        /// lock object each time it runs.
        /// </summary>
        private static object thisLock;

        /// <summary>
        /// Holds clients that have sent at least one chunk of data; ReceiveData adds them, not
        /// Server_Receive, so SendAll skips clients that have only connected.
        /// </summary>
        public static List<Socket> SocketList;

        public static Socket socketServer;

        public IPEndPoint ConnectedEP;

        /// <summary>
        /// Invoked directly from every client's receive thread for each decoded packet, so a
        /// subscriber must exist before any client sends data.
        /// </summary>
        private ProcessPacketEventHandler processPacketHandler;

        private static ClientConnectedEventHandler clientConnectedHandler;

        private static ClientDisconnectedEventHandler clientDisconnectedHandler;

        public event ProcessPacketEventHandler OnProcessPacket
        {
            // Synchronized accessors lock the instance here and the Transmission type on the
            // static events below, so concurrent subscriptions cannot lose a handler.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                processPacketHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                processPacketHandler -= value;
            }
        }

        public static event ClientConnectedEventHandler OnClientConnected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                clientConnectedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                clientConnectedHandler -= value;
            }
        }

        public static event ClientDisconnectedEventHandler OnClientDisconnected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                clientDisconnectedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                clientDisconnectedHandler -= value;
            }
        }

        public Transmission(int LocalPort)
        {
            try
            {
                IPAddress ipa = null;
                Transmission.SocketList = new List<Socket>();
                Transmission.thisLock = new object();
                // Takes the first IPv4 address the host name resolves to; if there is none, ipa
                // stays null, the IPEndPoint constructor throws ArgumentNullException, and the
                // catch rethrows it.
                IPAddress[] hostAddresses = Dns.GetHostAddresses(Dns.GetHostName());
                foreach (IPAddress pip in hostAddresses)
                {
                    if (pip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipa = pip;
                        break;
                    }
                }
                this.ConnectedEP = new IPEndPoint(ipa, LocalPort);
                // The socket is only created here; Server_Receive binds and listens on it.
                Transmission.socketServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Because socketServer is static, finalizing any one instance closes the listener that
        /// other instances share.
        /// </summary>
        ~Transmission()
        {
            if (Transmission.socketServer != null)
            {
                Transmission.socketServer.Close();
            }
        }

        /// <summary>
        /// A null or disconnected socket is skipped without error; a send failure is printed and
        /// then rethrown to the caller.
        /// </summary>
        public void Send(Socket socket, byte[] bytesSend)
        {
            try
            {
                if (socket == null)
                {
                    return;
                }
                if (socket.Connected)
                {
                    socket.Send(bytesSend, bytesSend.Length, SocketFlags.None);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw ex;
            }
        }
  
        /// <summary>
        /// Holding the lock stops receive threads from adding or removing sockets during
        /// enumeration; the first failing send stops the loop, so later clients get nothing.
        /// </summary>
        public void SendAll(byte[] bytesSend)
        {
            try
            {
                lock (Transmission.thisLock)
                {
                    foreach (Socket current in Transmission.SocketList)
                    {
                        if (current == null || !current.Connected)
                        {
                            continue;
                        }
                        current.Send(bytesSend, bytesSend.Length, SocketFlags.None);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw ex;
            }
        }

        //接收
        public void Server_Receive()
        {
            try
            {
                // Binds to the address chosen in the constructor with a backlog of 5, then accepts
                // until Bind, Listen or Accept throws, which only prints and returns.
                socketServer.Bind(this.ConnectedEP);
                socketServer.Listen(5);
                while (true)
                {
                    Socket clientSocket = socketServer.Accept();
                    try
                    {
                        // OnClientConnected needs a subscriber; a null handler throws outside the
                        // SocketException catch and ends the accept loop.
                        Transmission.clientConnectedHandler(clientSocket, string.Format("IP : {0} is connected.", ((IPEndPoint)clientSocket.RemoteEndPoint).Address));
                    }
                    catch (SocketException ex)
                    {
                        //連上就斷的讀不到位址, 不能因此不再接收
                        Console.WriteLine("Server_Receive " + ex.Message);
                    }
                    // Background threads do not keep the process alive after the foreground
                    // threads exit.
                    new Thread(new ParameterizedThreadStart(this.ReceiveData))
                    {
                        IsBackground = true
                    }.Start(clientSocket);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Server_Receive " + ex.Message);
            }
        }

        private void ReceiveData(object obj)
        {
            Socket clientSocket = (Socket)obj;
            EndPoint remoteEndPoint = null;
            //一個封包可能分幾次收到, 一次也可能收到幾個封包
            MemoryStream received = new MemoryStream();
            while (true)
            {
                try
                {
                    //斷線後就讀不到對方的位址, 先記下來
                    if (remoteEndPoint == null)
                    {
                        remoteEndPoint = clientSocket.RemoteEndPoint;
                    }
                    // A new buffer of MyPacket.Packet.Size bytes is used for each Receive call;
                    // its content is appended to received before parsing.
                    Byte[] responseData = new Byte[MyPacket.Packet.Size];

                    int length = clientSocket.Receive(responseData, SocketFlags.None);
                    // A zero-byte read means the peer closed the connection; throwing routes it
                    // into the same disconnect path as socket errors.
                    if (length == 0)
                    {
                        throw new SocketException((int)SocketError.Shutdown);
                    }
                    received.Write(responseData, 0, length);
                    // Registers the socket the first time it sends data; a match on remote
                    // endpoint is removed and the socket is appended again at the end of the list.
                    lock (Transmission.thisLock)
                    {
                        int index = SocketList.FindIndex(s => s.RemoteEndPoint.Equals(clientSocket.RemoteEndPoint));
                        if (index < 0)
                        {
                            Transmission.SocketList.Add(clientSocket);

                        }
                        else
                        {
                            Transmission.SocketList.RemoveAt(index);
                            Transmission.SocketList.Add(clientSocket);
                        }
                    }
                    // Parsing starts again from byte 0 of the carried-over plus new data.
                    received.Position = 0;
                    while (received.Position < received.Length)
                    {
                        long start = received.Position;
                        //跳過封包後補的0, 封包本身以 00 01 開頭
                        if (received.GetBuffer()[start] == 0 && start + 1 < received.Length && received.GetBuffer()[start + 1] == 0)
                        {
                            // Moves one byte at a time: for 00 00 00 01, it skips two bytes and
                            // stops at 00 01.
                            received.Position++;
                            continue;
                        }
                        object packet;
                        try
                        {
                            // On success the stream position sits just after the packet, ready for
                            // the next one.
                            packet = Transmission.DeserializeObject(received);
                        }
                        catch (Exception)
                        {
                            //讀到尾還不完整就等下次收到的
                            if (received.Position < received.Length)
                            {
                                // A failure before the end of the data counts as malformed input
                                // and goes to the outer catch, which disconnects the client.
                                throw;
                            }
                            // Example: after 140 bytes holding one 100-byte packet, the second
                            // read fails at byte 140, so the position goes back to 100 and the
                            // last 40 bytes wait for more data.
                            received.Position = start;
                            break;
                        }
                        this.processPacketHandler(clientSocket, packet);
                    }
                    // Copies the unread tail into a new stream so the next Receive appends after
                    // it; when every packet was used, rest is empty.
                    byte[] rest = new byte[received.Length - received.Position];
                    received.Read(rest, 0, rest.Length);
                    received = new MemoryStream();
                    received.Write(rest, 0, rest.Length);
                }
                catch (Exception ex)
                {
                    // The address comes from remoteEndPoint, saved earlier, because a closed
                    // socket can no longer report it.
                    if (Transmission.clientDisconnectedHandler != null && remoteEndPoint != null)
                    {
                        Transmission.clientDisconnectedHandler(clientSocket, string.Format("IP : {0} is disconnected.\r\nError : {1}", ((IPEndPoint)remoteEndPoint).Address, ex.Message));
                    }
                    lock (Transmission.thisLock)
                    {
                        Transmission.SocketList.Remove(clientSocket);
                    }
                    // Shutdown on an already-reset socket can throw; that is ignored so Close
                    // still runs.
                    try
                    {
                        clientSocket.Shutdown(SocketShutdown.Both);
                    }
                    catch (SocketException)
                    {
                    }
                    clientSocket.Close();
                    // Aborting the thread is the only exit from the receive loop.
                    Thread.CurrentThread.Abort();
                }
            }
        }

        /// <summary>
        /// Serializes obj to bytes with BinaryFormatter; DeserializeObject reads them back.
        /// </summary>
        public static byte[] SerializeObject(object obj)
        {
            IFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            byte[] buf = null;
            try
            {
                bf.Serialize(ms, obj);
                // GetBuffer returns the whole underlying array, which can extend past the written
                // data; the zero bytes at its end are the padding that ReceiveData skips.
                buf = ms.GetBuffer();
                ms.Close();
                return buf;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>從 ms 目前的位置讀一個封包, 讀完 ms 停在封包之後</summary>
        public static object DeserializeObject(MemoryStream ms)
        {
            IFormatter bf = new BinaryFormatter();
            // The binder limits which types the stream may create; see PacketBinder.
            bf.Binder = new PacketBinder();
            object obj = null;
            try
            {
                obj = bf.Deserialize(ms);
                return obj;
            }
            catch (Exception ex)
            {
                // The original exception type is replaced by a plain Exception; ReceiveData
                // handles every failure the same way.
                throw new Exception("DeserializeObject Error\t" + ex.Message);
            }
        }

        /// <summary>只讓封包的型別與其清單反序列化</summary>
        private class PacketBinder : SerializationBinder
        {
            /// <summary>
            /// Resolves the named type and accepts it only if it, or the element type of a
            /// List&lt;&gt;, is in MyPacket.Packet's assembly or is string; names that do not
            /// resolve fail too.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
                // For a List<> of a type in MyPacket.Packet's assembly, the element type is
                // checked, but the List<> type itself is returned.
                Type item = (type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) ? type.GetGenericArguments()[0] : type;
                if (item == null || (item.Assembly != typeof(MyPacket.Packet).Assembly && item != typeof(string)))
                {
                    throw new SerializationException(typeName + " is no packet");
                }
                return type;
            }
        }
    }
}
