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

        private static object thisLock;

        public static List<Socket> SocketList;

        public static Socket socketServer;

        public IPEndPoint ConnectedEP;

        private ProcessPacketEventHandler processPacketHandler;

        private static ClientConnectedEventHandler clientConnectedHandler;

        private static ClientDisconnectedEventHandler clientDisconnectedHandler;

        public event ProcessPacketEventHandler OnProcessPacket
        {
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
                IPAddress[] hostAddresses = Dns.GetHostAddresses(Dns.GetHostName());
                int num = 0;
                while (num < hostAddresses.Length)
                {
                    IPAddress pip = hostAddresses[num];
                    if (pip.AddressFamily != AddressFamily.InterNetwork)
                    {
                        num++;
                    }
                    else
                    {
                        ipa = pip;
                        break;
                    }
                }
                this.ConnectedEP = new IPEndPoint(ipa, LocalPort);
                Transmission.socketServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        ~Transmission()
        {
            if (Transmission.socketServer != null)
            {
                Transmission.socketServer.Close();
            }
        }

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
  
        public void SendAll(byte[] bytesSend)
        {
            try
            {
                object lockObject;
                Monitor.Enter(lockObject = Transmission.thisLock);
                try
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
                finally
                {
                    Monitor.Exit(lockObject);
                }
            }
            catch (Exception ex)
            {
                Exception error = ex;
                Console.WriteLine(error.Message);
                throw error;
            }
        }

        //接收
        public void Server_Receive()
        {
            try
            {
                socketServer.Bind(this.ConnectedEP);
                socketServer.Listen(5);
                while (true)
                {
                    Socket clientSocket = socketServer.Accept();
                    Transmission.clientConnectedHandler(clientSocket, string.Format("IP : {0} is connected.", ((IPEndPoint)clientSocket.RemoteEndPoint).Address));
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
            while (true)
            {
                try
                {
                    Byte[] responseData = new Byte[1024*8];

                    clientSocket.Receive(responseData, SocketFlags.None);
                    int index = -1;
                    index = SocketList.FindIndex(s => s.RemoteEndPoint.Equals(clientSocket.RemoteEndPoint));
                    object lockObject;

                    Monitor.Enter(lockObject = Transmission.thisLock);
                    try
                    {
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
                    finally
                    {
                        Monitor.Exit(lockObject);
                    }
                    this.processPacketHandler(clientSocket, Transmission.DeserializeObject(responseData));
                }
                catch (Exception ex)
                {
                    Transmission.clientDisconnectedHandler(clientSocket, string.Format("IP : {0} is disconnected.\r\nError : {1}", ((IPEndPoint)clientSocket.RemoteEndPoint).Address, ex.Message));
                    Transmission.SocketList.Remove(clientSocket);
                    clientSocket.Shutdown(SocketShutdown.Both);
                    clientSocket.Close();
                    Thread.CurrentThread.Abort();
                }
            }
        }

        public static byte[] SerializeObject(object obj)
        {
            IFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            byte[] buf = null;
            try
            {
                bf.Serialize(ms, obj);
                buf = ms.GetBuffer();
                ms.Close();
                return buf;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static object DeserializeObject(byte[] buf)
        {
            IFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream(buf);
            object obj = null;
            try
            {
                obj = bf.Deserialize(ms);
                ms.Close();
                return obj;
            }
            catch (Exception ex)
            {
                throw new Exception("DeserializeObject Error\t" + ex.Message);
            }
        }
    }
}
