/*
 * Runs the BuildConsole tool on one solution and configuration, blocking until it exits, and reads
 * its stdout line by line to decide success. Every line is forwarded through OnOutputMsg.
 * Per-project lines with errors are collected in ErrorList and sent through OnBuildFailed if the
 * summary reports failures. IsBuilding is cleared by the Exited event or by StopBuildProcess, and
 * buildProcess is held so StopBuildProcess can kill a running build.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace IncrediBuildCommand
{
    class IncrediBuildCmd
    {
        public static event OutputMsgEventHandler OnOutputMsg;
        public delegate void OutputMsgEventHandler(string message);

        public static event BuildFailedEventHandler OnBuildFailed;
        public delegate void BuildFailedEventHandler(string msg);

        public static Process buildProcess = null;
        public static string ErrorList = "";
        public static bool IsBuildSuccessful = false;
        public static bool IsBuilding = false;

        /// <summary>
        /// For "1&gt;Game - 2 error(s), 0 warning(s)", the text between the first '-' and the last
        /// "error(s)" is " 2 ", so errorNum is 2 and the line is kept. A project name with '-'
        /// makes the parse throw; the catch prints it, and the line was already forwarded.
        /// </summary>
        static void IncrediBuildOutputHandler(object sender, DataReceivedEventArgs e)
        {
            try
            {
                if (e.Data == null) return;
                OnOutputMsg(e.Data);
                if (e.Data.Contains("error(s)") && e.Data.Contains("warning(s)")) // ========== Build
                {
                    int errorNum = int.Parse(e.Data.Substring(e.Data.IndexOf("-") + 1, e.Data.LastIndexOf("error(s)") - e.Data.IndexOf("-") - 1).Trim());
                    if (errorNum > 0)
                        ErrorList += e.Data + System.Environment.NewLine;
                }
                // For "Build: 3 succeeded, 0 failed, 0 up-to-date", the text after "succeeded,"
                // and before " failed" is " 0", so the build counts as successful; no such line
                // leaves IsBuildSuccessful false.
                if (e.Data.Contains("succeeded") && e.Data.Contains("failed")) // ========== Rebuild All
                {
                    int failedNum = int.Parse(e.Data.Substring(e.Data.IndexOf("succeeded,") + "succeeded,".Length, e.Data.LastIndexOf("failed") - e.Data.IndexOf("succeeded,") - "succeeded,".Length - 1).Trim());
                    if (failedNum > 0)
                        OnBuildFailed(ErrorList + e.Data.Trim());
                    else
                        IsBuildSuccessful = true;
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>Build</summary>
        /// <param name="rebuild">是否是Rebuild</param>
        /// <param name="path">BuildBinary(Setting.ini)指定的Sln路径</param>
        /// <param name="cfg">BuildBinary(Setting.ini)指定的Cfg</param>
        public static void Build(bool rebuild, string path, string cfg)
        {
            // Errors are rethrown with a "Build : " prefix; the worker's per-solution catch logs
            // them.
            try
            {
                string arguments = string.Empty;
                // The error list starts with the solution file name so the failure report names
                // the solution.
                ErrorList = Path.GetFileName(path) + System.Environment.NewLine;
                IsBuildSuccessful = false;
                IsBuilding = true;
                // E.g. "C:\src\Game.sln", rebuild and cfg "Release|Win32" give
                // "\"C:\src\Game.sln\" /rebuild /cfg=\"Release|Win32\"".
                arguments = string.Format("\"{0}\" {1} /cfg=\"{2}\"", path, rebuild ? "/rebuild" : "/build", cfg);
                // 利用 ProcessStartInfo 指定啟動外部程序 
                ProcessStartInfo app_proc_start_info = new ProcessStartInfo("BuildConsole", arguments);
                // 隱藏視窗 
                app_proc_start_info.UseShellExecute = false;
                // 重訂向StandardOutput到StreamReader 
                app_proc_start_info.RedirectStandardOutput = true;
                buildProcess = new Process();
                buildProcess.StartInfo = app_proc_start_info;
                buildProcess.OutputDataReceived += new DataReceivedEventHandler(IncrediBuildOutputHandler);
                // Exited fires only with EnableRaisingEvents set, and it clears IsBuilding.
                buildProcess.Exited += new System.EventHandler(OnProcessExited);
                buildProcess.EnableRaisingEvents = true;
                // 啟動外部程序 
                buildProcess.Start();
                buildProcess.BeginOutputReadLine();
                // The parameterless WaitForExit also waits for redirected output handling to
                // finish, so IsBuildSuccessful is final once it returns.
                buildProcess.WaitForExit();
                buildProcess.Close();
                buildProcess = null;
            }
            catch (System.Exception Ex)
            {
                throw new System.Exception("Build : " + Ex.Message);
            }
        }

        /// <summary>
        /// Kills and releases the running build; IsBuilding is cleared here directly. Kill errors,
        /// such as an already-exited process, are wrapped and rethrown.
        /// </summary>
        public static void StopBuildProcess()
        {
            try
            {
                if (buildProcess != null)
                {
                    buildProcess.Kill();
                    buildProcess.Close();
                    buildProcess = null;
                    //Close 後 Exited 不會再來
                    IsBuilding = false;
                }
            }
            catch (System.Exception Ex)
            {
                throw new System.Exception("StopBuildProcess : " + Ex.Message);
            }
        }

        /// <summary>
        /// Clearing IsBuilding stops the main loop from acting on a pending cancel.
        /// </summary>
        private static void OnProcessExited(object sender, EventArgs e)
        {
            try
            {
                IsBuilding = false;
            }
            catch (System.Exception Ex)
            {
                throw new System.Exception("OnProcessExisted : " + Ex.Message);
            }
        }
    }
}
