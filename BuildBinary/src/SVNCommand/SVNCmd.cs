/*
 * Drives the svn command-line client as a child process and returns its captured standard output
 * as one string. Each public method builds an svn argument string, with paths passed through
 * EscapeArg inside quotes, and hands it to ExecCmd with the working directory to use. ExecCmd
 * keeps one process and one output buffer in static fields, so only one command runs at a time;
 * starting another kills the running one. Every stdout line and the command line itself are also
 * raised through OnOutputMsg, which must have a subscriber. SetIgnoreForDir, UpdateDir and
 * Update_Commit combine these calls into larger steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace SVNCommand
{
    internal class SVNCmd
    {
        public delegate void OutputMsgEventHandler(string message);

        private static OutputMsgEventHandler outputMsgHandler;

        /// <summary>
        /// Collects stdout for the current command; ExecCmd replaces it on each call, and
        /// SvnOutputHandler appends to it.
        /// </summary>
        private static StringBuilder Output;

        /// <summary>
        /// The running svn process, or null; ExecCmd and KillProcess share it.
        /// </summary>
        private static Process SVNProcess;

        public static event OutputMsgEventHandler OnOutputMsg
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                outputMsgHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                outputMsgHandler -= value;
            }
        }

        /// <summary>
        /// Called on a thread-pool thread for each stdout line; a null Data marks end of stream.
        /// Exceptions are printed, not passed on, so a failing subscriber does not stop output
        /// capture.
        /// </summary>
        private static void SvnOutputHandler(object sender, DataReceivedEventArgs e)
        {
            try
            {
                if (e.Data == null)
                {
                    return;
                }
                Output.AppendLine(e.Data);
                outputMsgHandler(e.Data);
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
        }

        /// <summary>
        /// Makes a value safe to wrap in double quotes on a Windows command line: backslashes
        /// before a quote are doubled and the quote is escaped, so a"b becomes a\"b and a\"b
        /// becomes a\\\"b.
        /// </summary>
        private static string EscapeArg(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            string escaped = Regex.Replace(value, @"(\\*)""", "$1$1\\\"");
            // Trailing backslashes are doubled so the closing quote the caller adds stays a quote:
            // C:\dir\ becomes C:\dir\\.
            return Regex.Replace(escaped, @"(\\+)\z", "$1$1");
        }

        /// <summary>
        /// Runs svn with cmd as its argument string and returns all stdout once the process exits;
        /// stderr is not redirected, and the exit code is not checked.
        /// </summary>
        private static string ExecCmd(string cmd, string workpath)
        {
            Output = new StringBuilder();
            try
            {
                // UseShellExecute must be false to redirect stdout.
                ProcessStartInfo processStartInfo = new ProcessStartInfo("svn", cmd);
                processStartInfo.UseShellExecute = false;
                processStartInfo.RedirectStandardOutput = true;
                // With an empty workpath the child inherits this process's current directory.
                if (!string.IsNullOrEmpty(workpath))
                {
                    processStartInfo.WorkingDirectory = workpath;
                }
                if (SVNProcess != null)
                {
                    SVNProcess.Kill();
                    SVNProcess = null;
                }
                SVNProcess = new Process();
                SVNProcess.StartInfo = processStartInfo;
                // The handler is attached before Start and reading begins after it, because
                // BeginOutputReadLine needs a started process.
                SVNProcess.OutputDataReceived += new DataReceivedEventHandler(SVNCmd.SvnOutputHandler);
                SVNProcess.Start();
                Console.WriteLine("svn " + cmd);
                // A null OnOutputMsg subscriber makes this throw after svn has already started.
                outputMsgHandler("svn " + cmd + Environment.NewLine + workpath);
                SVNProcess.BeginOutputReadLine();
                // The no-timeout WaitForExit also waits for the asynchronous output events to
                // finish, so Output is complete when returned.
                SVNProcess.WaitForExit();
                SVNProcess.Close();
                SVNProcess = null;
                return Output.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Stops the svn process that is running, if any, and clears the shared reference; Kill
        /// errors, such as a process that has already exited, are rethrown with a prefix.
        /// </summary>
        public static void KillProcess()
        {
            try
            {
                if (SVNProcess != null)
                {
                    SVNProcess.Kill();
                    SVNProcess = null;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("KillProcess : " + ex.Message);
            }
        }

        public static string CleanUP(string path)
        {
            try
            {
                string str = string.Format("cleanup \"{0}\"", EscapeArg(path));
                return SVNCmd.ExecCmd(str, "");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Runs in the parent directory of path, so a file path works as well as a directory.
        /// </summary>
        public static string Update(string path)
        {
            try
            {
                string str = string.Format("update \"{0}\"", EscapeArg(path));

                return ExecCmd(str, Path.GetDirectoryName(path));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Updates the working copy at path, resolving conflicts by taking the incoming version in
        /// full.
        /// </summary>
        public static string Update_TF(string path)
        {
            try
            {
                string str = string.Format("update --accept theirs-full");

                return ExecCmd(str, path);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static string Lock_File(string path)
        {
            try
            {
                string str = string.Format("lock \"{0}\"", EscapeArg(path));

                return ExecCmd(str,"");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Commits path with an empty log message; existing files and other paths get the same
        /// command.
        /// </summary>
        public static string Commit(string path)
        {
            try
            {
                string str = "";
                if (File.Exists(path))
                {
                    str = string.Format("commit -m \"\" \"{0}\"", EscapeArg(path));
                }
                else
                {
                    str = string.Format("commit -m \"\" \"{0}\"", EscapeArg(path));
                }
                return SVNCmd.ExecCmd(str,"");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sets svn:ignore on the folder at path; pattern may hold several newline-separated
        /// patterns and replaces the property's whole value.
        /// </summary>
        public static string SetIgnore(string path, string pattern)
        {
            try
            {
                string str = string.Format("propset svn:ignore \"{0}\" .", EscapeArg(pattern));

                return ExecCmd(str, path);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static string GetIgnore(string path)
        {
            try
            {
                string str = string.Format("propget svn:ignore .");

                return ExecCmd(str, path);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static string DeleteIgnore(string path)
        {
            try
            {
                string str = string.Format("propdel svn:ignore .");

                return ExecCmd(str, path);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static string Status(string path)
        {
            try
            {
                string str = string.Format("status");

                return ExecCmd(str, path);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The _FullPath variants pass the path as an argument and run with no working directory,
        /// so svn prints full paths.
        /// </summary>
        public static string Status_FullPath(string path)
        {
            try
            {
                string str = string.Format("status \"{0}\"", EscapeArg(path));

                return ExecCmd(str, "");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static string Status_NoIgnore(string path)
        {
            try
            {
                string str = string.Format("status --no-ignore");

                return ExecCmd(str, path);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static string Status_NoIgnore_FullPath(string path)
        {
            try
            {
                string str = string.Format("status --no-ignore \"{0}\"", EscapeArg(path));

                return ExecCmd(str, "");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// cmd is inserted without quotes or escaping, so it can carry several words.
        /// </summary>
        public static string _Help(string cmd)
        {
            try
            {
                string str = string.Format("help {0}", cmd);

                return ExecCmd(str, "");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Finds unversioned (?) and ignored (I) entries under path and writes their names into
        /// svn:ignore of each parent folder, returning all found paths.
        /// </summary>
        public static List<string> SetIgnoreForDir(string path)
        {
            try
            {
                string statusOutput = Status_NoIgnore_FullPath(path);
                string[] lines = statusOutput.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                List<string> unversionedPaths = new List<string>();
                Dictionary<string, string> patternsByDir = new Dictionary<string, string>();
                foreach (string line in lines)
                {
                    // Empty lines were removed by the split, so line[0] exists.
                    if (line[0] == '?' || line[0] == 'I')
                    {
                        // Removes the status letter and the column padding, leaving the full path.
                        string entry = line.Substring(1);
                        unversionedPaths.Add(entry.TrimStart());
                    }
                }
                foreach (string nonSVNFolder in unversionedPaths)
                {
                    string directoryName = Path.GetDirectoryName(nonSVNFolder);
                    string fileName = Path.GetFileName(nonSVNFolder);
                    // Example: "?       C:\wc\bin" and "I       C:\wc\obj" give C:\wc mapped to
                    // bin, a newline, then obj.
                    if (!patternsByDir.ContainsKey(directoryName))
                    {
                        patternsByDir.Add(directoryName, fileName);
                    }
                    else
                    {
                        // Ignored entries are kept because SetIgnore replaces the property;
                        // leaving them out would un-ignore them.
                        patternsByDir[directoryName] = patternsByDir[directoryName] + Environment.NewLine + fileName;
                    }
                }
                foreach (KeyValuePair<string, string> pair in patternsByDir)
                {
                    // Skips folders whose only names are empty, such as paths ending in a
                    // separator.
                    if (pair.Value.Length <= 0)
                    {
                        continue;
                    }
                    SetIgnore(pair.Key, pair.Value);
                }
                return unversionedPaths;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Splits the conflict-resolving update's output into non-empty lines, one per svn message.
        /// </summary>
        public static List<string> UpdateDir(string path)
        {
            try
            {
                List<string> lines = new List<string>();
                string output = SVNCmd.Update_TF(path);
                lines.AddRange(output.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));

                return lines;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Commit runs only if Update did not throw; the result is both outputs joined in that
        /// order.
        /// </summary>
        public static string Update_Commit(string path)
        {
            try
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append(SVNCmd.Update(path));
                stringBuilder.Append(SVNCmd.Commit(path));
                return stringBuilder.ToString();
            }
            catch (Exception ex) { throw ex; }

        }
    }
}
