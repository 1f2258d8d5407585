/*
 * Loads solution entries from Setting.ini, starts a TCP host on a background thread, then loops
 * every 500 ms to serve remote build requests. A client's task list is parked in TaskList, and the
 * loop starts WorkThread for it. WorkThread updates SVN working copies, builds each requested
 * solution through IncrediBuildCmd, copies the resulting exe and pdb files, commits chosen ones
 * and runs post-copy programs. Progress text from the worker, the build tool and SVN goes into the
 * shared TaskMsg buffer under thisLock, and the loop drains it to all clients in chunks. The loop
 * also broadcasts status and aborts the worker when a cancel is pending.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;

using MyPacket;
using IniFunc;
using LogFile;
using IncrediBuildCommand;
using SVNCommand;
using MyTransmission;

namespace BuildBinary
{
    /// <summary>
    /// Settings of one "BuildOption" ini section. PathNum indexes Program.UpdatePaths, and -1 means
    /// no SVN update. CommitFiles holds exe file names that are SVN-updated before being
    /// overwritten and committed after. PostCopies holds program paths run after copying.
    /// </summary>
    public struct StructSln
    {
        private string _Name;
        private string _Path;
        private string _Output;
        private string _DestDir;
        private string _Cfg;
        private int _PathNum;
        private string[] _CommitFiles;
        private string[] _PostCopies;
        public string Name { get { return _Name; } set { _Name = value; } }
        public string SlnPath { get { return _Path; } set { _Path = value; } }
        public string OutputDir { get { return _Output; } set { _Output = value; } }
        public string DestDir { get { return _DestDir; } set { _DestDir = value; } }
        public string Cfg { get { return _Cfg; } set { _Cfg = value; } }
        public int PathNum { get { return _PathNum; } set { _PathNum = value; } }
        public string[] CommitFiles { get { return _CommitFiles; } set { _CommitFiles = value; } }
        public string[] PostCopies { get { return _PostCopies; } set { _PostCopies = value; } }
    }


    class Program
    {
        /// <summary>
        /// Common signature of the packet and event handlers below, each taking the peer socket and
        /// a payload object.
        /// </summary>
        public delegate void Delegate_SendPacket(Socket socket, object obj);

        /// <summary>
        /// Worker thread for the current task list; null before the first task and after the main
        /// loop finds it finished or AbortWorkThread ends it.
        /// </summary>
        static Thread exeThread = null;
        /// <summary>
        /// Filled once in Main before the host thread starts; later only read, by the worker and by
        /// option requests.
        /// </summary>
        static List<StructSln> SlnList;
        /// <summary>
        /// Set by AddNewTask only while it is null; WorkThread's finally clears and nulls it, which
        /// is what lets the next request be accepted.
        /// </summary>
        static List<StructBuildRequest> TaskList;

        /// <summary>
        /// Client that submitted the running task; it alone receives the "Finish" status and
        /// build-failure message boxes.
        /// </summary>
        static Socket TaskSocket = null;

        static bool IsWorking = false;
        /// <summary>
        /// While true, a cancel request also gets an "SVN updating" message back.
        /// </summary>
        static bool IsSVNUpdating = false;
        /// <summary>
        /// Non-empty means a cancel is pending; the main loop acts on it only while
        /// IncrediBuildCmd.IsBuilding, so a cancel sent during SVN work takes effect once the build
        /// starts.
        /// </summary>
        static string CancelMsg = "";
        /// <summary>
        /// Status text broadcast to clients; empty when idle.
        /// </summary>
        static string CurrentStatus = "";
        /// <summary>
        /// Comma-separated BOOT/UpdatePaths entries, addressed by StructSln.PathNum.
        /// </summary>
        static string[] UpdatePaths;
        /// <summary>
        /// Guards TaskMsg, which the worker, process-output callbacks and the main loop all touch.
        /// </summary>
        static object thisLock;
        /// <summary>
        /// Output text not yet sent to clients; SendTaskMsg removes what it sends.
        /// </summary>
        static StringBuilder TaskMsg;

        static Transmission Host;

        static void Main(string[] args)
        {
            SlnList = new List<StructSln>();
            // SVN and build tool output is routed into the client message buffer and the log;
            // build failures go to the submitting client as a message box.
            SVNCmd.OnOutputMsg += new SVNCmd.OutputMsgEventHandler(OutputMessage);
            IncrediBuildCmd.OnOutputMsg += new IncrediBuildCmd.OutputMsgEventHandler(OutputMessage);
            IncrediBuildCmd.OnBuildFailed += new IncrediBuildCmd.BuildFailedEventHandler(SendMessageBox);
            Transmission.OnClientConnected += new Transmission.ClientConnectedEventHandler(ClientConnected);
            Transmission.OnClientDisconnected += new Transmission.ClientDisconnectedEventHandler(ClientDisconnected);
            try
            {
                Log.AppendLine("Start!!!");
                // =====================================
                // ==========   Read Ini     ===========
                // =====================================
                Log.AppendLine("Reading ini");
                // A ".\" path is resolved against the current directory by Ini.SetPath, not
                // against the exe location.
                Ini.SetPath(@".\Setting.ini");

                // Port 45678 is used when the key is missing.
                int HostPort = Ini.ReadInt("BOOT", "Port", 45678);

                // Empty entries are dropped, so "C:\a,,C:\b" gives two paths and PathNum 1 means
                // C:\b.
                UpdatePaths = Ini.Read("BOOT", "UpdatePaths", "").Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            
               
                // =====================================
                // ========== initialize data ==========
                // =====================================
                string[] SectionNames;
                // With no sections or no file, SectionNames comes back null and the foreach
                // throws; the catch below then logs and ends the program.
                Ini.GetAllSectionNames(out SectionNames);
                foreach (string section in SectionNames)
                {
                    // Any section whose name contains "BuildOption", such as "BuildOption1", is
                    // one solution entry.
                    if (section.Contains("BuildOption"))
                    {
                        string SlnPath = Ini.Read(section, "SlnPath", "");
                        string SlnName = Ini.Read(section, "SlnName", "");
                        string OutputDir = Ini.Read(section, "OutputDir", "");
                        string DestDir = Ini.Read(section, "DestDir", "");
                        string Cfg = Ini.Read(section, "Cfg", "");
                        int UpdatePathNum = Ini.ReadInt(section, "UpdatePathNum", -1);
                        string[] CommitFileNames = Ini.Read(section, "CommitFileNames", "").Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                        string[] PostCopies = Ini.Read(section, "PostCopies", "").Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                        // The name falls back to the sln file name without extension only when the
                        // file exists; otherwise it stays empty, and requests are matched by this
                        // name.
                        if (string.IsNullOrEmpty(SlnName) && File.Exists(SlnPath))
                        {
                            SlnName = Path.GetFileNameWithoutExtension(SlnPath);
                        }
                        // Sections without SlnPath are skipped.
                        if (!string.IsNullOrEmpty(SlnPath))
                        {
                            StructSln sln = new StructSln();
                            sln.Name = SlnName;
                            sln.SlnPath = SlnPath;
                            sln.OutputDir = OutputDir;
                            sln.DestDir = DestDir;
                            sln.Cfg = Cfg;
                            sln.PostCopies = PostCopies;
                            sln.PathNum = UpdatePathNum;
                            sln.CommitFiles = CommitFileNames;
                            SlnList.Add(sln);
                        }
                    }
                }

                // Lock and buffer are created before the host thread starts, so packet handlers
                // and SendTaskMsg never see them null.
                thisLock = new object();
                TaskMsg = new StringBuilder();
                Host = new Transmission(HostPort);
                Host.OnProcessPacket += new Transmission.ProcessPacketEventHandler(ProcessPacket);
                // Background thread, so it does not keep the process alive when Main returns.
                Thread host_t = new Thread(new ThreadStart(Host.Server_Receive));
                host_t.IsBackground = true;
                host_t.Start();
                Log.AppendLine(string.Format("Host Port : {0}", HostPort));
            }
            catch (System.Exception ex)
            {
                // Any start-up failure is logged, flushed and ends Main.
                Log.AppendLine("Initialize : " + ex.Message);
                Log.Flush();
                return;
            }
            // Endless loop; time_count only paces the status broadcast.
            for (int time_count = 0; true; )
            {
                try
                {
                    // Each pass sends at most 2048 buffered characters to every client.
                    SendTaskMsg(null, null);
                    // time_count goes 0, 1, 2, 3; on the fourth pass it exceeds 2, status is
                    // broadcast and it resets, so status goes out about every 2 s at 500 ms per
                    // pass.
                    if (time_count > 2)
                    {
                        Host.SendAll(Transmission.SerializeObject(new SendStatus_Packet(IsWorking)));
                        SendStatusMsg(null, CurrentStatus);
                        time_count = 0;
                    }
                    else
                    {
                        time_count++;
                    }
                    // A finished worker is only forgotten on this pass; a new one starts on a
                    // later pass, and only if TaskList is still non-empty, which WorkThread's
                    // finally normally prevents.
                    if (TaskList != null && TaskList.Count > 0)
                    {
                        if (exeThread != null)
                        {
                            if (!exeThread.IsAlive)
                                exeThread = null;
                        }
                        else
                        {
                            exeThread = new Thread(new ThreadStart(WorkThread));
                            exeThread.IsBackground = true;
                            exeThread.Start();
                        }
                    }
                    // Cancel text is queued for clients first, then the build process and worker
                    // are stopped; if AbortWorkThread throws, the catch logs it and CancelMsg
                    // stays set for the next pass.
                    if (!string.IsNullOrEmpty(CancelMsg) && IncrediBuildCmd.IsBuilding)
                    {
                        AddTaskMsg(null, CancelMsg);
                        AbortWorkThread();
                        CancelMsg = "";
                    }
                    Thread.Sleep(500);
                }
                catch (System.Exception ex)
                {
                    Log.AppendLine("Main Loop Error : " + ex.Message);

                }
                finally
                {
                    // The log is written to disk once per pass, whether or not the pass failed.
                    Log.Flush();
                }
            }
        }

        /// <summary>
        /// Receives each stdout line of a post-copy program on a callback thread; null Data marks
        /// end of output.
        /// </summary>
        static void PostActionMsgHandler(object sender, DataReceivedEventArgs e)
        {
            try
            {
                if (e.Data == null) return;
                AddTaskMsg(null, e.Data);
                Log.AppendLine(e.Data);
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Runs the whole TaskList once: for each request, every solution with the same name is
        /// SVN-updated, built, copied and post-processed. Its finally resets all shared task state,
        /// including after Thread.Abort from AbortWorkThread.
        /// </summary>
        static void WorkThread()
        {
            //Checked UpdatePaths
            string CheckedUpdatePaths = "";
            string UpdatePath = "";
            string DestFile = "";
            string OutputFile_PDB = "";
            string DestFile_PDB = "";
            try
            {
                try
                {
                    // Read by the main loop's periodic status broadcast.
                    IsWorking = true;
                    // A request whose name matches no solution only adds a blank line; duplicate
                    // ini names build every match.
                    foreach (StructBuildRequest reqOption in TaskList)
                    {
                        foreach (StructSln sln in SlnList)
                        {
                            // Per-solution try: an exception here skips the rest of this solution
                            // and moves to the next.
                            try
                            {
                                if (sln.Name.Equals(reqOption.Name))
                                {
                                    // Out-of-range PathNum or a missing directory skips SVN work
                                    // but the build still runs.
                                    if (sln.PathNum > -1 && sln.PathNum < UpdatePaths.Length)
                                    {
                                        UpdatePath = UpdatePaths[sln.PathNum];
                                        if (Directory.Exists(UpdatePath))
                                        {
                                            //檢查過就不查
                                            if (!CheckedUpdatePaths.Contains("|" + UpdatePath + "|"))
                                            {
                                                // CheckedUpdatePaths holds "|path|" markers, so a
                                                // path shared by several solutions is cleaned and
                                                // updated once per task. If CleanUP or UpdateDir
                                                // throws, the path is not marked and this solution
                                                // is skipped by the catch below.
                                                IsSVNUpdating = true;
                                                CurrentStatus = "SVN CleanUP";
                                                SVNCmd.CleanUP(UpdatePath);
                                                CurrentStatus = "SVN Updating";
                                                SVNCmd.UpdateDir(UpdatePath);
                                                CheckedUpdatePaths += "|" + UpdatePath + "|";
                                                IsSVNUpdating = false;
                                            }
                                            UpdatePath = "";
                                        }
                                    }
                                    CurrentStatus = string.Format("Building {0}", reqOption.Name);
                                    AddTaskMsg(null, "***********************************************************" + Environment.NewLine);
                                    AddTaskMsg(null, string.Format("Solution : {0}\t{1}\tCfg : {2}{3}", Path.GetFileName(sln.SlnPath), reqOption.IsRebuilt ? "Rebuild" : "Build", sln.Cfg, Environment.NewLine));
                                    // Blocks until the build tool exits; IsBuildSuccessful becomes
                                    // true only when its summary line reports 0 failed.
                                    IncrediBuildCmd.Build(reqOption.IsRebuilt, sln.SlnPath, sln.Cfg);
                                    AddTaskMsg(null, "***********************************************************" + Environment.NewLine);
                                    
                                    // Files are copied only after a successful build and only when
                                    // the request asks for an update.
                                    if (IncrediBuildCmd.IsBuildSuccessful && reqOption.IsUpdated)
                                    {
                                        CurrentStatus = "Updating";
                                        // Only .exe files directly in OutputDir; subfolders are
                                        // not searched.
                                        foreach (string FileName in Directory.GetFiles(sln.OutputDir, "*.exe"))
                                        {
                                            try
                                            {
                                                DestFile = Path.Combine(sln.DestDir, Path.GetFileName(FileName));
                                                //CommitFiles
                                                string[] CommitFiles = sln.CommitFiles;
                                                // With a commit list, the copy runs once per list
                                                // entry for each exe, overwriting each time; only an
                                                // entry equal to the exe's file name adds the SVN
                                                // update before and the commit after.
                                                if (CommitFiles.Length > 0)
                                                {
                                                    foreach (string SourceFile in CommitFiles)
                                                    {
                                                        try
                                                        {
                                                            // Quotes are removed and the compare is exact and
                                                            // case-sensitive, e.g. "\"Game.exe\"" matches
                                                            // C:\out\Game.exe.
                                                            string strKeepPath = SourceFile.Replace("\"", "");
                                                            bool IsCommit = strKeepPath.Equals(Path.GetFileName(FileName));
                                                            if (IsCommit)
                                                            {
                                                                // The working-copy file is SVN-updated before it is
                                                                // overwritten, and only if it already exists.
                                                                if (File.Exists(DestFile))
                                                                {
                                                                    SVNCmd.Update(DestFile);
                                                                    Log.AppendLine(string.Format("SVN Update File : {0}", DestFile));
                                                                }
                                                            }
                                                            AddTaskMsg(null, string.Format("Copying {0}", Path.GetFileName(FileName)));
                                                            File.Copy(FileName, DestFile, true);
                                                            Log.AppendLine(string.Format("Copy {0} to {1}", FileName, DestFile));
                                                            if (IsCommit)
                                                            {
                                                                AddTaskMsg(null, string.Format("Committing {0}", Path.GetFileName(DestFile)));
                                                                SVNCmd.Commit(DestFile);
                                                                Log.AppendLine(string.Format("SVN Commit File : {0}", DestFile));

                                                            }
                                                            //CopyPDB
                                                            OutputFile_PDB = Path.ChangeExtension(FileName, "pdb");
                                                            DestFile_PDB = Path.ChangeExtension(DestFile, "pdb");
                                                            // The pdb shares the exe's base name, e.g. Game.exe
                                                            // pairs with Game.pdb; a missing pdb is skipped.
                                                            if (File.Exists(OutputFile_PDB))
                                                            {
                                                                AddTaskMsg(null, string.Format("Copying {0}", Path.GetFileName(OutputFile_PDB)));
                                                                File.Copy(OutputFile_PDB, DestFile_PDB, true);
                                                                Log.AppendLine(string.Format("Copy {0} to {1}", OutputFile_PDB, DestFile_PDB));

                                                            }

                                                        }
                                                        catch (System.Exception ex)
                                                        {
                                                            // One failing entry is only logged; the remaining
                                                            // entries still run.
                                                            Log.AppendLine("Updating Error : " + ex.Message);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // No commit list: each exe and its pdb are copied
                                                    // once.
                                                    AddTaskMsg(null, string.Format("Copying {0}", Path.GetFileName(FileName)));
                                                    File.Copy(FileName, DestFile, true);
                                                    Log.AppendLine(string.Format("Copy {0} to {1}", FileName, DestFile));

                                                    //CopyPDB
                                                    OutputFile_PDB = Path.ChangeExtension(FileName, "pdb");
                                                    DestFile_PDB = Path.ChangeExtension(DestFile, "pdb");
                                                    if (File.Exists(OutputFile_PDB))
                                                    {
                                                        AddTaskMsg(null, string.Format("Copying {0}", Path.GetFileName(OutputFile_PDB)));
                                                        File.Copy(OutputFile_PDB, DestFile_PDB, true);
                                                        Log.AppendLine(string.Format("Copy {0} to {1}", OutputFile_PDB, DestFile_PDB));

                                                    }

                                                }
                                                // Cleared so a later error message cannot show a
                                                // stale name.
                                                DestFile = "";
                                                OutputFile_PDB = "";
                                                DestFile_PDB = "";
                                            }
                                            catch (System.Exception ex)
                                            {
                                                // Failure for one exe is logged and shown to
                                                // clients, then the next exe is handled.
                                                Log.AppendLine("Update Loop : " + ex.Message);
                                                AddTaskMsg(null, ex.Message);
                                            }
                                        }

                                        //PostCopies
                                        //如果原本沒有要執行的檔案，就不做了
                                        string[] PostCopies = sln.PostCopies;
                                        // Post-copy programs run in listed order after all copies,
                                        // each with its own folder as working directory. Each is
                                        // waited on with no timeout, and one failing program does
                                        // not stop the others.
                                        if (PostCopies.Length > 0)
                                        {
                                            AddTaskMsg(null, "***********************************************************" + Environment.NewLine);

                                            CurrentStatus = "Executing final actions...";
                                            foreach (string FilePath in PostCopies)
                                            {
                                                try
                                                {
                                                    string strKeepPath = FilePath.Replace("\"", "");
                                                    // Quotes are removed so a quoted path starts as a
                                                    // plain file name.
                                                    string strDirectory = Path.GetDirectoryName(strKeepPath);
                                                    AddTaskMsg(null, string.Format("Executing {0}", strKeepPath));
                                                    // 利用 ProcessStartInfo 指定啟動外部程序 
                                                    ProcessStartInfo app_proc_start_info = new ProcessStartInfo(strKeepPath);
                                                    // 隱藏視窗 
                                                    app_proc_start_info.UseShellExecute = false;
                                                    // 重訂向StandardOutput到StreamReader 
                                                    app_proc_start_info.RedirectStandardOutput = true;
                                                    // 指定外部程序丟出輸出和錯誤訊息的工作目錄 
                                                    app_proc_start_info.WorkingDirectory = strDirectory;
                                                    // 利用 Process 物件啟動外部程序 
                                                    Process proc = new Process();
                                                    // 使用 StartInfo 屬性取得啟動外部程序的資訊 
                                                    proc.StartInfo = app_proc_start_info;
                                                    // Output is read asynchronously and line by line;
                                                    // BeginOutputReadLine must come after Start.
                                                    proc.OutputDataReceived += new DataReceivedEventHandler(PostActionMsgHandler);
                                                    // 啟動外部程序 
                                                    proc.Start();
                                                    proc.BeginOutputReadLine();
                                                    // The worker blocks here until the program exits.
                                                    proc.WaitForExit();
                                                    proc.Close();
                                                    AddTaskMsg(null, "***********************************************************" + Environment.NewLine);
                                                    Log.AppendLine(string.Format("Execute {0}", strKeepPath));
                                                }
                                                catch (System.Exception ex)
                                                {
                                                    Log.AppendLine("Final Actions : " + ex.Message);
                                                    AddTaskMsg(null, ex.Message);
                                                }
                                            }
                                        }
                                    }
                                
                                }
                            }
                            catch (System.Exception ex)
                            {
                                Log.AppendLine("SLN Loop : " + ex.Message);
                            }
                        }
                        // Blank line after each request to separate requests in the client output.
                        AddTaskMsg(null, Environment.NewLine);
                    }
                    // "Finish" goes to all clients via the buffer; the Finish status goes directly
                    // only to the submitter, and only if it is still connected.
                    AddTaskMsg(null, "Finish");
                    if (TaskSocket != null && TaskSocket.Connected)
                    {
                        Thread.Sleep(100);
                        CurrentStatus = "Finish";
                        SendStatusMsg(TaskSocket, CurrentStatus);
                    }
                    // Cleared so periodic broadcasts report idle.
                    CurrentStatus = "";
                }
                catch (System.Exception Ex)
                {
                    // Only failures outside the per-solution try get here, such as a null
                    // TaskList; the finally still clears the status to empty.
                    string strMsg = "WorkThread Error : " + Ex.Message;
                    Log.AppendLine(strMsg);
                    CurrentStatus = "Exception";
                    AddTaskMsg(null, strMsg);
                }
            }
            finally
            {
                // Runs on normal end, on exception and on abort. Nulling TaskList lets AddNewTask
                // accept a new request, and IsBuildSuccessful is reset for the next task.
                AddTaskMsg(null, Environment.NewLine);
                CurrentStatus = "";
                IsWorking = false;
                IsSVNUpdating = false;
                CancelMsg = "";
                IncrediBuildCmd.IsBuildSuccessful = false;
                TaskList.Clear();
                TaskList = null;
                TaskSocket = null;
            }
        }

        /// <summary>
        /// Dispatches on the payload's ToString() text compared with full packet type names;
        /// unknown packets are ignored, and handler failures are logged.
        /// </summary>
        private static void ProcessPacket(Socket socket, object obj)
        {
            if (obj == null)
                return;
            try
            {
                switch (obj.ToString())
                {
                    case "MyPacket.RequestOptions_Packet":
                        {
                            Delegate_SendPacket d = new Delegate_SendPacket(SendOptions);
                            d(socket, null);
                        }
                        break;
                    case "MyPacket.SendTask_Packet":
                        {
                            Delegate_SendPacket d = new Delegate_SendPacket(AddNewTask);
                            d(socket, ((SendTask_Packet)obj).Requests);
                        }
                        break;
                    case "MyPacket.SendCancelTask_Packet":
                        {
                            Delegate_SendPacket d = new Delegate_SendPacket(CancelTask);
                            d(socket, null);
                        }
                        break;
                }
            }
            catch (System.Exception ex)
            {
                Log.AppendLine("ProcessPacket Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Replies to one socket with all solution names in ini order; same result as SendOptions.
        /// </summary>
        private static void UpdateOptions(Socket socket, object obj)
        {
            try
            {
                if (SlnList == null)
                    return;
                List<string> OptionNames = new List<string>();
                foreach (StructSln sln in SlnList)
                {
                    OptionNames.Add(sln.Name);
                }
                Host.Send(socket, Transmission.SerializeObject(new SendOptions_Packet(OptionNames)));
            }
            catch (System.Exception ex)
            {
                Log.AppendLine("UpdateOptions Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Replies with solution names in ini order; these are the names a SendTask request must
        /// use.
        /// </summary>
        static void SendOptions(Socket socket, object obj)
        {
            try
            {
                if (SlnList == null)
                    return;
                List<string> OptionNames = new List<string>();
                foreach (StructSln sln in SlnList)
                {
                    OptionNames.Add(sln.Name);
                }
                Host.Send(socket, Transmission.SerializeObject(new SendOptions_Packet(OptionNames)));
            }
            catch (System.Exception ex)
            {
                Log.AppendLine("SendOptions Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts a request list only when none is pending or running; later requests are dropped
        /// with no reply. A payload of another type fails the cast and is only logged.
        /// </summary>
        private static void AddNewTask(Socket socket, object obj)
        {
            //正在工作不收請求
            try
            {
                if (TaskList == null)
                {
                    TaskList = (List<StructBuildRequest>)obj;
                    TaskSocket = socket;
                }
            }
            catch (System.Exception ex)
            {
                Log.AppendLine("AddNewTask Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Records the first cancel request only, tagged with the requester's host name from
        /// reverse DNS. The main loop does the actual stop, and a failed DNS lookup means no cancel
        /// is recorded.
        /// </summary>
        static void CancelTask(Socket socket, object obj)
        {
            try
            {
                if (TaskList == null)
                    return;
                if (IsSVNUpdating)
                {
                    Host.Send(socket, Transmission.SerializeObject(new SendMessage_Packet("SVN正在更新")));
                }
                if (string.IsNullOrEmpty(CancelMsg))
                {
                    CancelMsg = string.Format("{0}要求取消工作", Dns.GetHostEntry(((IPEndPoint)socket.RemoteEndPoint).Address).HostName);
                }
            }
            catch (System.Exception ex)
            {
                Log.AppendLine("CancelTask Error : " + ex.Message);
            }
        }

        /// <summary>
        /// A null socket broadcasts the status; otherwise it goes only to that socket if connected,
        /// and the send is logged with the peer's host name.
        /// </summary>
        static void SendStatusMsg(Socket socket, object obj)
        {
            try
            {
                if (socket == null)
                {
                    Host.SendAll(Transmission.SerializeObject(new SendStatusMessage_Packet(obj as string)));
                }
                else if (socket.Connected)
                {
                    Host.Send(socket, Transmission.SerializeObject(new SendStatusMessage_Packet(obj as string)));
                    Log.AppendLine(string.Format("Send \"{1}\" Status to  :  {0}", Dns.GetHostEntry(((IPEndPoint)socket.RemoteEndPoint).Address).HostName, obj as string));
                }
            }
            catch (System.Exception ex)
            {
                Log.AppendLine("SendStatusMessage Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Appends one line under the lock; a payload that is not a string appends an empty line.
        /// </summary>
        static void AddTaskMsg(Socket socket, object obj)
        {
            try
            {
                if (obj == null)
                    return;
                lock (thisLock)
                {
                    if (TaskMsg == null)
                        TaskMsg = new StringBuilder(int.MaxValue);
                    TaskMsg.AppendLine(obj as string);
                }
            }
            catch (System.Exception ex)
            {
                Log.AppendLine("AddTaskMsg Error : " + ex.Message);
            }

        }

        /// <summary>This function is thread safe!</summary>
        static void SendTaskMsg(Socket socket, object obj)
        {
            // Drains at most 2048 characters per call, e.g. 5000 queued characters go out as 2048,
            // 2048 and 904 over three loop passes. The send happens inside the lock, so producers
            // wait during it.
            try
            {
                if (TaskMsg.Length <= 0)
                    return;
                lock (thisLock)
                {
                    string strTemp = "";
                    int iLen = 0;
                    if (TaskMsg.Length > 2048)
                        iLen = 2048;
                    else
                        iLen = TaskMsg.Length;
                    strTemp = TaskMsg.ToString(0, iLen);
                    TaskMsg.Remove(0, iLen);

                    Host.SendAll(Transmission.SerializeObject(new SendTaskMsg_Packet(strTemp)));
                }
            }
            catch (System.Exception ex)
            {
                Log.AppendLine("SendTaskMsg Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Raised by IncrediBuildCmd when a build reports failures; the error list goes only to the
        /// task's submitter.
        /// </summary>
        static void SendMessageBox(string msg)
        {
            try
            {
                Host.Send(TaskSocket, Transmission.SerializeObject(new SendMessage_Packet(msg)));
            }
            catch (System.Exception ex)
            {
                Log.AppendLine("SendMessage_Packet Error : " + ex.Message);
            }
        }
        #region Outsource

        #endregion
        #region Events
        /// <summary>
        /// Shared handler for SVN and build tool output: the line goes to clients and the log.
        /// </summary>
        static void OutputMessage(string msg)
        {
            try
            {
                AddTaskMsg(null, msg);
                Log.AppendLine(msg);
            }
            catch (System.Exception ex)
            {
                Log.AppendLine("OutputMessage Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Status is sent only when CurrentStatus is empty, so a new client gets an empty status at
        /// once; a non-empty status reaches it through the main loop's broadcast.
        /// </summary>
        static void ClientConnected(Socket socket, object obj)
        {
            try
            {
                Delegate_SendPacket d = new Delegate_SendPacket(SendStatusMsg);
                if (string.IsNullOrEmpty(CurrentStatus))
                {
                    d(socket, CurrentStatus);
                }
                Log.AppendLine(obj as string);
            }
            catch (System.Exception ex)
            {
                Log.AppendLine("ClientConnected Error : " + ex.Message);
            }
        }

        static void ClientDisconnected(Socket socket, object obj)
        {
            try
            {
                Log.AppendLine(obj as string);
            }
            catch (System.Exception ex)
            {
                Log.AppendLine("ClientDisconnected Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Kills the build process first, then aborts and joins the worker so its finally resets
        /// task state before the loop continues. If exeThread is null or any step fails, the
        /// exception is wrapped and rethrown to the main loop.
        /// </summary>
        static void AbortWorkThread()
        {
            try
            {
                if (exeThread.IsAlive)
                {
                    IncrediBuildCmd.StopBuildProcess();
                    exeThread.Abort();
                    exeThread.Join();
                    exeThread = null;
                }
            }
            catch (System.Exception Ex)
            {
                throw new System.Exception("CancelWork Error : " + Ex.Message);
            }
        }
        #endregion
    }
}
