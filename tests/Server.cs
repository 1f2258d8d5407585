/*
 * Test harness for the build server. Server writes a Setting.ini into a scratch folder, launches
 * start.sh on that folder through sh, and collects its standard output. Its constructor then
 * blocks until that output shows "Host Port". Client opens a TCP connection to that port, sends
 * BinaryFormatter-serialized packets, and keeps every packet it gets on a background thread so
 * tests can poll them. Tests create a folder with NewDir, start a Server on it, call Connect, then
 * wait on conditions through Until; disposing the Server kills the process and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;

using MyPacket;

namespace BuildBinary.Tests
{
    /// <summary>BuildBinary.exe started by start.sh, as the README starts it, in a folder holding the Setting.ini that the test gives.</summary>
    public class Server : IDisposable
    {
        /// <summary>
        /// Resolved once, when the class is first used, by walking up from the test binaries'
        /// folder.
        /// </summary>
        public static readonly string Root = FindRoot();
        public readonly string Dir;
        private readonly int port;
        private readonly Process process;
        /// <summary>
        /// Filled by the output event on another thread, so every access locks it.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();

        /// <param name="settings">Setting.ini after its [BOOT] Port line: more [BOOT] keys, then the BuildOption sections.</param>
        public Server(string dir, int port, string settings)
        {
            Dir = dir;
            this.port = port;
            // Port is always the first [BOOT] key; settings is appended verbatim, so it must begin
            // with further [BOOT] keys or with a section header.
            File.WriteAllText(Path.Combine(dir, "Setting.ini"), "[BOOT]\nPort=" + port + "\n" + settings);
            process = new Process();
            // Both paths are wrapped in double quotes so folders with spaces stay one argument
            // each.
            process.StartInfo = new ProcessStartInfo("sh", "\"" + Root + "/start.sh\" \"" + dir + "\"");
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            // e.Data is null when the stream closes; AppendLine then adds just a line break.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            // The output events only fire once BeginOutputReadLine is called, and that call must
            // come after Start.
            process.BeginOutputReadLine();
            Until(() => Output.Contains("Host Port"), "the server to start");
        }

        /// <summary>
        /// A snapshot of everything printed so far; each call copies the whole buffer.
        /// </summary>
        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public Client Connect()
        {
            return new Client(port);
        }

        public void Dispose()
        {
            // Killing and waiting come before the delete, so the server no longer runs in Dir when
            // it is removed.
            process.Kill();
            process.WaitForExit();
            // An IOException from the delete is swallowed, so disposal does not fail the test;
            // other exceptions still propagate.
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }

        public static string NewDir()
        {
            // "N" formats the Guid as 32 hex digits without hyphens, giving each call its own
            // folder under the temp path.
            string dir = Path.Combine(Path.GetTempPath(), "BuildBinaryTest" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void Until(Func<bool> condition, string what, int seconds = 90)
        {
            // The condition is checked before any sleep, so an already-true condition returns at
            // once; otherwise it polls every 100 ms, which is up to about 900 checks for the
            // default 90 seconds before the TimeoutException.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(100))
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Waited in vain for " + what);
            }
        }

        /// <summary>Runs a program to its end; its output, or an exception when it fails.</summary>
        public static string Run(string file, string arguments, string dir)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = dir;
            using (Process run = Process.Start(info))
            {
                // Standard output is read to the end before WaitForExit, so a chatty child cannot
                // block on a full pipe while this side waits for it to exit.
                string text = run.StandardOutput.ReadToEnd();
                run.WaitForExit();
                // Only standard output goes into the message; standard error is not redirected.
                if (run.ExitCode != 0)
                    throw new Exception(file + " " + arguments + " failed: " + text);
                return text;
            }
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Example: from /x/tests/bin/Debug/ the trimmed path /x/tests/bin/Debug yields
            // /x/tests/bin, then /x/tests, and so on until a folder holding start.sh is found.
            while (!File.Exists(Path.Combine(dir, "start.sh")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    /// <summary>A client of the server, which finds it as the server found its own address and keeps every packet it gets.</summary>
    public class Client : IDisposable
    {
        /// <summary>
        /// Receive treats each occurrence of this fixed sequence as the start of a serialized
        /// packet.
        /// </summary>
        private static readonly byte[] Header = { 0, 1, 0, 0, 0, 255, 255, 255, 255, 1, 0, 0, 0, 0, 0, 0, 0 };
        private readonly Socket socket;
        private readonly List<object> packets = new List<object>();

        public Client(int port)
        {
            // Connects to the host's first IPv4 address from DNS rather than to loopback; First
            // throws InvalidOperationException when there is none.
            IPAddress address = Dns.GetHostAddresses(Dns.GetHostName()).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(new IPEndPoint(address, port));
            // A background thread, so a client left undisposed does not keep the test process
            // alive.
            new Thread(Receive) { IsBackground = true }.Start();
        }

        /// <summary>A packet as Transmission.SerializeObject makes it, zero padding included.</summary>
        public static byte[] Serialize(object packet)
        {
            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, packet);
            // GetBuffer returns the whole internal buffer, so unused capacity past the serialized
            // bytes is sent as trailing zeros.
            return stream.GetBuffer();
        }

        public void Send(object packet)
        {
            Send(Serialize(packet));
        }

        public void Send(byte[] bytes)
        {
            socket.Send(bytes);
        }

        /// <summary>Drops the connection with a reset, as a client that dies does.</summary>
        public void Reset()
        {
            // Linger enabled with a zero timeout makes Close abort the connection with a TCP reset
            // instead of a graceful shutdown.
            socket.LingerState = new LingerOption(true, 0);
            socket.Close();
        }

        public List<T> Packets<T>()
        {
            // Returns a copy taken under the lock, so callers can enumerate it while the receive
            // thread keeps adding.
            lock (packets) return packets.OfType<T>().ToList();
        }

        /// <summary>The task output that came, all its SendTaskMsg_Packet joined.</summary>
        public string TaskOutput
        {
            // Messages are joined in arrival order; the result is empty when no such packet came.
            get { return string.Concat(Packets<SendTaskMsg_Packet>().Select(p => p.Message)); }
        }

        public bool HasStatus(string message)
        {
            // Exact, case-sensitive match on the whole message.
            return Packets<SendStatusMessage_Packet>().Any(p => p.Message == message);
        }

        /// <summary>Forgets the packets that came so far.</summary>
        public void Clear()
        {
            lock (packets) packets.Clear();
        }

        public void Dispose()
        {
            // Closing the socket makes the blocking Receive call fail or return 0, which ends the
            // receive thread.
            socket.Close();
        }

        /// <summary>Cuts what comes at each BinaryFormatter header; a part is taken once it deserializes whole.</summary>
        private void Receive()
        {
            List<byte> pending = new List<byte>();
            byte[] chunk = new byte[65536];
            try
            {
                // A read of 0 bytes means the peer closed the connection and ends the loop; socket
                // errors end it through the catch.
                for (int read; (read = socket.Receive(chunk)) > 0; )
                {
                    pending.AddRange(chunk.Take(read));
                    int start = IndexOfHeader(pending, 0);
                    while (start >= 0)
                    {
                        int next = IndexOfHeader(pending, start + 1);
                        // A part runs from one header to the next, or to the end of what is
                        // pending when no further header is found yet.
                        object packet = Deserialize(pending.GetRange(start, (next < 0 ? pending.Count : next) - start).ToArray());
                        // A part that does not deserialize is taken as incomplete: the loop stops
                        // and keeps it, from its header on, for the next read.
                        if (packet == null)
                            break;
                        lock (packets) packets.Add(packet);
                        start = next;
                    }
                    // Example: a packet at 0 that deserializes and a partial one at 120 leave
                    // start at 120, so bytes 0–119 are dropped and the partial one waits for more
                    // data. When every part was taken, or no header was found, start is -1 and
                    // everything is cleared.
                    pending.RemoveRange(0, start < 0 ? pending.Count : start);
                }
            }
            catch (Exception)
            {
            }
        }

        private static int IndexOfHeader(List<byte> bytes, int from)
        {
            // Plain byte-by-byte search; returns -1 when fewer than Header.Length bytes remain
            // after from.
            for (int i = from; i + Header.Length <= bytes.Count; i++)
            {
                int j = 0;
                while (j < Header.Length && bytes[i + j] == Header[j])
                    j++;
                if (j == Header.Length)
                    return i;
            }
            return -1;
        }

        private static object Deserialize(byte[] part)
        {
            try
            {
                // Any exception, including one from a truncated stream, yields null rather than
                // propagating.
                return new BinaryFormatter().Deserialize(new MemoryStream(part));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
