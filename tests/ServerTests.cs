/*
 * End-to-end xUnit tests of the build server. Each test prepares a scratch folder, starts the
 * server on its own port with a Setting.ini, and drives it through Client packets. It then asserts
 * on the packets that come back, on the server's standard output and on files on disk. Waits go
 * through Server.Until, so a missing reply fails with a TimeoutException rather than hanging. Some
 * tests call svn, svnadmin and chmod through Server.Run, so those commands must be on the path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using MyPacket;
using Xunit;

namespace BuildBinary.Tests
{
    public class ServerTests
    {
        [Fact]
        public void StartReadsTheOptionsSendsTheirNamesAndLogs()
        {
            string dir = Server.NewDir();
            // Only Tool.sln is created; Game.sln does not exist.
            File.WriteAllText(Path.Combine(dir, "Tool.sln"), "");
            // For the names asserted below: BuildOption1 is listed by its SlnName even though its
            // solution file is missing, and BuildOption2 by its file name since it has no SlnName.
            // BuildOption3, which lacks SlnPath, and the [Other] section are both absent from the
            // list.
            using (Server server = new Server(dir, 45701,
                "[BuildOption1]\nSlnPath=Game.sln\nSlnName=Game\n" +
                "[BuildOption2]\nSlnPath=Tool.sln\n" +
                "[BuildOption3]\nSlnName=NoSolution\n" +
                "[Other]\nSlnPath=Tool.sln\nSlnName=Other\n"))
            using (Client client = server.Connect())
            {
                client.Send(new RequestOptions_Packet(true));
                Server.Until(() => client.Packets<SendOptions_Packet>().Count > 0, "the options");
                Assert.Equal(new[] { "Game", "Tool" }, client.Packets<SendOptions_Packet>()[0].Names);

                // A whole request and the start of the next come in one read, its rest in another.
                byte[] request = Client.Serialize(new RequestOptions_Packet(true));
                // The first send holds one whole request plus the first 40 bytes of another; the
                // 300 ms pause makes it likely that the remaining bytes reach the server in a
                // separate read.
                client.Send(request.Concat(request.Take(40)).ToArray());
                Thread.Sleep(300);
                client.Send(request.Skip(40).ToArray());
                // Three in total: the first reply plus one for each of the two requests sent
                // since.
                Server.Until(() => client.Packets<SendOptions_Packet>().Count == 3, "the options twice more");

                using (Client stranger = server.Connect())
                {
                    // A Uri serializes fine but is not a packet, so the server must reject it and
                    // log the deserialize error.
                    stranger.Send(new Uri("http://localhost/"));
                    Server.Until(() => server.Output.Contains("DeserializeObject Error"), "a client that sends what is no packet to be dropped");
                }
                // The log name is built from today's date as a year part, then a month-day part,
                // then BuildBinary.log, joined with backslashes under dir.
                string log = Path.Combine(dir, string.Format("{0:yyyy}\\{0:MM-dd}\\BuildBinary.log", DateTime.Now));
                // The log must record the port written to Setting.ini.
                Server.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("Host Port : 45701"), "the log");
            }
        }

        [Fact]
        public void ConnectingClientGetsTheStatusAndIsLoggedUntilItLeaves()
        {
            // Empty settings: only the [BOOT] Port line is written.
            using (Server server = new Server(Server.NewDir(), 45702, ""))
            {
                using (Client client = server.Connect())
                {
                    // The status packet arrives on connect without any request, and the connected
                    // line is checked only after it.
                    Server.Until(() => client.Packets<SendStatusMessage_Packet>().Count > 0, "the status message");
                    Assert.Contains("IP : 127.0.0.1 is connected.", server.Output);
                }
                // Leaving the using block closes the socket gracefully, and the server must log
                // the departure.
                Server.Until(() => server.Output.Contains("IP : 127.0.0.1 is disconnected."), "the disconnected line");

                Client dying = server.Connect();
                Server.Until(() => dying.Packets<SendStatusMessage_Packet>().Count > 0, "the status message");
                dying.Reset();
                // Splitting on "is disconnected." gives 3 pieces once the text occurs twice: once
                // for the earlier graceful close and once for this reset.
                Server.Until(() => server.Output.Split(new[] { "is disconnected." }, StringSplitOptions.None).Length == 3, "the reset client's disconnected line");
                // Clients that reset at once, before the server has read their address.
                for (int i = 0; i < 20; i++)
                {
                    // This constructor makes a dual-mode socket, and Connect by host name tries
                    // the resolved addresses.
                    Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    socket.LingerState = new LingerOption(true, 0);
                    socket.Connect(Dns.GetHostName(), 45702);
                    socket.Close();
                }
                using (Client client = server.Connect())
                {
                    Server.Until(() => client.Packets<SendStatusMessage_Packet>().Count > 0, "the status message after a reset");
                }
            }
        }

        [Fact]
        public void TaskUpdatesBuildsCopiesCommitsAndRunsPostActions()
        {
            string dir = Server.NewDir();
            // other commits the changes; wc is the working copy that the server updates and
            // commits from.
            string other = Path.Combine(dir, "other"), wc = Path.Combine(dir, "wc");
            string url = "file://" + dir + "/repo";
            Server.Run("svnadmin", "create repo", dir);
            Server.Run("svn", "checkout " + url + " other", dir);
            WriteProject(Path.Combine(other, "app"), "App", "class Program { static void Main() { } }", "");
            Directory.CreateDirectory(Path.Combine(other, "dest"));
            File.WriteAllText(Path.Combine(other, "dest", "App.exe"), "old");
            Server.Run("svn", "add app dest", other);
            Server.Run("svn", "commit -m init", other);
            // wc is checked out at the init revision, before Changed.txt is committed, so it is
            // one revision behind.
            Server.Run("svn", "checkout " + url + " wc", dir);
            File.WriteAllText(Path.Combine(other, "app", "Changed.txt"), "change");
            Server.Run("svn", "add app/Changed.txt", other);
            Server.Run("svn", "commit -m change", other);
            Directory.CreateDirectory(Path.Combine(dir, "post"));
            // The script prints its working folder; the assertion below expects dir/post, the
            // folder that holds the script.
            File.WriteAllText(Path.Combine(dir, "post", "post.sh"), "#!/bin/sh\necho post action in $(pwd)\n");
            Server.Run("chmod", "+x post/post.sh", dir);
            // The default SDK output folder for a Debug build that targets net48.
            string output = wc + "/app/bin/Debug/net48";

            using (Server server = new Server(dir, 45703, "UpdatePaths=" + wc + "\n[BuildOption1]\nSlnPath=" + wc + "/app/App.csproj\n" +
                "OutputDir=" + output + "\nDestDir=" + wc + "/dest\nCfg=Debug|Any CPU\nUpdatePathNum=0\n" +
                "CommitFileNames=App.exe\nPostCopies=" + dir + "/post/post.sh\n"))
            using (Client client = server.Connect())
            {
                // "Nobody" matches no option; the task must still reach Finish.
                client.Send(new SendTask_Packet(new List<StructBuildRequest> { new StructBuildRequest("App", true, false), new StructBuildRequest("Nobody", true, false) }));
                Server.Until(() => client.HasStatus("Finish"), "Finish");
                Server.Until(() => client.TaskOutput.Contains("post action in " + dir + "/post"), "the post action's output");
                Assert.Contains(client.Packets<SendStatus_Packet>(), p => p.IsWorking);
                // Changed.txt is present only if the server updated wc before building.
                Assert.True(File.Exists(Path.Combine(wc, "app", "Changed.txt")));
                // The built App.exe and App.pdb must replace the committed placeholder in dest.
                Assert.Equal(File.ReadAllBytes(output + "/App.exe"), File.ReadAllBytes(wc + "/dest/App.exe"));
                Assert.Equal(File.ReadAllBytes(output + "/App.pdb"), File.ReadAllBytes(wc + "/dest/App.pdb"));
                // Two revisions touch dest/App.exe, the init commit and the server's commit, so
                // exactly 2 lines of svn log -q start with "r".
                Assert.Equal(2, Server.Run("svn", "log -q " + url + "/dest/App.exe", dir).Split('\n').Count(l => l.StartsWith("r")));
            }
        }

        [Fact]
        public void FailedBuildTellsTheRequesterAndCopiesNothing()
        {
            string dir = Server.NewDir();
            // The source has a syntax error, so the build fails.
            WriteProject(Path.Combine(dir, "bad"), "Bad", "class Program { static void Main() { int } }", "");
            Directory.CreateDirectory(Path.Combine(dir, "out"));
            // A stale file already sits in OutputDir; the empty dest checked below shows it was
            // not copied either.
            File.WriteAllText(Path.Combine(dir, "out", "Stale.exe"), "stale");
            Directory.CreateDirectory(Path.Combine(dir, "dest"));

            using (Server server = new Server(dir, 45704, "[BuildOption1]\nSlnPath=" + dir + "/bad/Bad.csproj\nOutputDir=" + dir + "/out\n" +
                "DestDir=" + dir + "/dest\nCfg=Debug|Any CPU\n"))
            using (Client client = server.Connect())
            {
                client.Send(new SendTask_Packet(new List<StructBuildRequest> { new StructBuildRequest("Bad", true, true) }));
                Server.Until(() => client.HasStatus("Finish"), "Finish");
                // Exactly one SendMessage_Packet must arrive, carrying the build summary.
                SendMessage_Packet message = Assert.Single(client.Packets<SendMessage_Packet>());
                Assert.Contains("Rebuild All: 0 succeeded, 1 failed", message.Message);
                Assert.Empty(Directory.GetFiles(Path.Combine(dir, "dest")));
            }
        }

        [Fact]
        public void CancelStopsTheBuildAndTheNextTaskIsTaken()
        {
            string dir = Server.NewDir();
            // The Slow project runs sleep 20 before CoreCompile, which leaves time to cancel while
            // the build runs.
            WriteProject(Path.Combine(dir, "slow"), "Slow", "class Program { static void Main() { } }",
                "<Target Name=\"Wait\" BeforeTargets=\"CoreCompile\"><Exec Command=\"sleep 20\" /></Target>");
            WriteProject(Path.Combine(dir, "quick"), "Quick", "class Program { static void Main() { } }", "");
            // The post action prints, sleeps 4 seconds and prints again, so a cancel can arrive
            // while it runs.
            File.WriteAllText(Path.Combine(dir, "post.sh"), "#!/bin/sh\necho post start\nsleep 4\necho post done\n");
            Server.Run("chmod", "+x post.sh", dir);
            Directory.CreateDirectory(Path.Combine(dir, "dest"));

            using (Server server = new Server(dir, 45705, "[BuildOption1]\nSlnPath=" + dir + "/slow/Slow.csproj\n" +
                "OutputDir=" + dir + "/slow/bin/Debug/net48\nDestDir=" + dir + "/dest\nCfg=Debug|Any CPU\n" +
                "[BuildOption2]\nSlnPath=" + dir + "/quick/Quick.csproj\nOutputDir=" + dir + "/quick/bin/Debug/net48\n" +
                "DestDir=" + dir + "/dest\nCfg=Debug|Any CPU\nPostCopies=" + dir + "/post.sh\n"))
            using (Client client = server.Connect())
            {
                client.Send(new SendTask_Packet(new List<StructBuildRequest> { new StructBuildRequest("Slow", true, false) }));
                Server.Until(() => client.HasStatus("Building Slow"), "the build");
                // Clearing before the cancel means the not-working status awaited next is one sent
                // after the cancel.
                client.Clear();
                client.Send(new SendCancelTask_Packet(true));
                Server.Until(() => client.Packets<SendStatus_Packet>().Any(p => !p.IsWorking), "the work to stop");
                // TaskOutput must hold the server's cancel text.
                Server.Until(() => client.TaskOutput.Contains("要求取消工作"), "the cancel message");
                // Nothing reaches dest from a cancelled build.
                Assert.Empty(Directory.GetFiles(Path.Combine(dir, "dest")));

                // A cancel while no build runs stops neither the post action nor the next task's build.
                client.Clear();
                client.Send(new SendTask_Packet(new List<StructBuildRequest> { new StructBuildRequest("Quick", true, false) }));
                Server.Until(() => client.TaskOutput.Contains("post start"), "the post action");
                // Sent once the post action has started, after Quick's build is over.
                client.Send(new SendCancelTask_Packet(true));
                Server.Until(() => client.HasStatus("Finish"), "the next task's Finish");
                // The post action must still run to its end.
                Server.Until(() => client.TaskOutput.Contains("post done"), "the post action's end");
                // Clearing leaves only the third task's output for the check at the end.
                client.Clear();
                client.Send(new SendTask_Packet(new List<StructBuildRequest> { new StructBuildRequest("Quick", false, false) }));
                Server.Until(() => client.HasStatus("Finish"), "the build after it");
                // The earlier cancel must not carry over to the next build.
                Assert.DoesNotContain("要求取消工作", client.TaskOutput);
            }
        }

        private static void WriteProject(string dir, string name, string program, string targets)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Program.cs"), program);
            // The Microsoft.NETFramework.ReferenceAssemblies package supplies the net48 reference
            // assemblies, so the project builds where the .NET Framework targeting pack is not
            // installed; targets is spliced in as extra MSBuild elements.
            File.WriteAllText(Path.Combine(dir, name + ".csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><OutputType>Exe</OutputType>" +
                "<TargetFramework>net48</TargetFramework></PropertyGroup><ItemGroup>" +
                "<PackageReference Include=\"Microsoft.NETFramework.ReferenceAssemblies\" Version=\"1.0.3\" /></ItemGroup>" + targets + "</Project>");
        }
    }
}
