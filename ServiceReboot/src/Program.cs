/*
 * Stops a Windows service or a Unix daemon, copies staged update files from a temp folder over the
 * install folder, optionally removes leftovers, then starts the service again. Main parses
 * `-name=value` arguments, or uses built-in defaults when none are given. It checks that the
 * service really stopped before touching any files, and returns without restarting it if it did
 * not. The install folder comes from the running executable's location. GetFiles maps each staged
 * file to its target path, and CanCopyAllFiles decides whether to copy directly or to rename
 * locked targets first. Every step is logged through WriteLog to a daily text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace ServiceReboot
{
    internal class Program
    {
        /// <summary>
        /// On Unix the log folder sits inside the install folder; on any other platform it is a
        /// fixed absolute path.
        /// </summary>
        public static string LogPath
        {
            get
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    return Path.Combine(installedDir, "Logs");
                }
                else
                {
                    return @"C:/LonWorks/Apps/ELLALIX/Logs/";
                }

            }
        }

        public static void WriteLog(string msg)
        {
            // Fields are not zero-padded, so 9 hours 5 minutes is written as "9:5".
            msg = DateTime.Now.Day.ToString() + "/" + DateTime.Now.Month.ToString() + "/" + DateTime.Now.Year.ToString() + " " + DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString() + ":" + DateTime.Now.Second.ToString() + " - " + msg;
            // The folder is created on demand so the first message of a run can be logged.
            if (!Directory.Exists(LogPath))
            {
                Directory.CreateDirectory(LogPath);
            }
            if (Directory.Exists(LogPath))
            {
                try
                {
                    // One file per day, named from a yy-MM-dd stamp and opened in append mode.
                    // Each message starts on a new line because "\r\n" is written before it.
                    StreamWriter w = new StreamWriter(Path.Combine(LogPath, "updateLog_" + DateTime.Now.ToString("yy-MM-dd") + ".txt"), true, System.Text.Encoding.ASCII);
                    w.Write("\r\n" + msg);
                    w.Close();
                    w.Dispose();
                }
                catch { }
            }
        }

        /// <summary>
        /// Treats a target as free if it can be opened for writing. OpenWrite does not truncate, so
        /// the probe leaves the content unchanged. Targets that do not exist yet are skipped
        /// because they cannot be locked. The method stops and returns false at the first target
        /// that throws, after logging its name.
        /// </summary>
        static bool CanCopyAllFiles(List<UpdateFile> filesToBeMoved)
        {
            foreach (UpdateFile file in filesToBeMoved)
            {
                if (File.Exists(file.to))
                {
                    try
                    {
                        using (FileStream fs = File.OpenWrite(file.to))
                        {
                            fs.Close();
                        }
                    }
                    catch
                    {
                        WriteLog(file.name + " still in use");
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// One staged file: `from` is its path in the temp folder, `to` is where it lands in the
        /// install folder, and `name` is used only in log messages.
        /// </summary>
        public class UpdateFile
        {
            public string from;
            public string to;
            public string name;

            /// <summary>
            /// Target path with ".remove" appended. A locked file is moved here so the new copy can
            /// take its place, and the cleanup pass later deletes files with that extension.
            /// </summary>
            public string rename
            {
                get
                {
                    return to + ".remove";
                }
            }
        }

        /// <summary>
        /// Walks the staged tree recursively and mirrors its layout under `installedDir`. For
        /// example, with staged entry sub/a.dll, the call for directory "sub" extends the base to
        /// installedDir/sub, so a.dll maps to installedDir/sub/a.dll. Entries that are neither
        /// files nor directories yield null.
        /// </summary>
        public static UpdateFile[] GetFiles(FileSystemInfo sysInfo, string installedDir)
        {
            if (sysInfo is FileInfo)
            {
                return new UpdateFile[] { new UpdateFile() { from = (sysInfo as FileInfo).FullName, to = Path.Combine(installedDir, (sysInfo as FileInfo).Name), name = (sysInfo as FileInfo).Name } };
            }
            else if (sysInfo is DirectoryInfo)
            {
                List<UpdateFile> allFiles = new List<UpdateFile>();
                // Only the local parameter changes, so sibling entries in the caller keep their
                // own base path.
                installedDir = Path.Combine(installedDir, (sysInfo as DirectoryInfo).Name);
                foreach (FileSystemInfo dir in (sysInfo as DirectoryInfo).GetFileSystemInfos())
                {
                    allFiles.AddRange(GetFiles(dir, installedDir));
                }
                return allFiles.ToArray();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Folder of the entry assembly, taken from its CodeBase URI; LocalPath turns the file URI
        /// into a filesystem path. It is recomputed on each access.
        /// </summary>
        public static string installedDir
        {
            get
            {
                Uri uriPath = new Uri(Assembly.GetEntryAssembly().GetName().CodeBase);
                FileInfo info = new FileInfo(uriPath.LocalPath);
                return info.Directory.FullName;
            }
        }

        /// <summary>
        /// Folder where update files are staged before the service is stopped.
        /// </summary>
        public static string tempDirectory
        {
            get
            {
                return Path.Combine(installedDir, "tempInstall");
            }
        }

        private static void Main(string[] args)
        {
            // With no arguments, the tool uses defaults: update and clean enabled, and a 15000 ms
            // delay after stopping.
            if (args.Length == 0)
            {
                args = new string[]
                {
                        "-service=qInetSupervisorService",
                        "-update=true",
                        "-cleanUpdate=true",
                        "-delay=15000",
                };
            }

            if (args != null && args.Length != 0)
            {
                try
                {
                    int minorVersion = 210306;//yymmdd
                    WriteLog("Reboot tool " + minorVersion);
                    WriteLog("Parsing Arguments");
                    string serviceName = "";
                    bool update = false;
                    bool cleanUpdate = false;
                    int delay = 0;
                    double timeout = 15000;
                    // Each argument is matched by substring in this order, and its value is the
                    // text after the first '='. For example, "-delay=15000" gives 15000 ms. An
                    // argument without '=' throws, and the outer handler catches it before
                    // anything is stopped. Timeout defaults to 15000 ms.
                    foreach (string arg in args)
                    {
                        WriteLog(arg);
                        if (arg.Contains("-service"))
                        {
                            serviceName = arg.Split('=')[1];
                        }
                        else if (arg.Contains("-update"))
                        {
                            update = (arg.Split('=')[1]).ToLower() == "true";
                        }
                        else if (arg.Contains("-cleanUpdate"))
                        {
                            cleanUpdate = (arg.Split('=')[1]).ToLower() == "true";
                        }
                        else if (arg.Contains("-delay"))
                        {
                            delay = Convert.ToInt32(arg.Split('=')[1]);
                        }
                        else if (arg.Contains("-timeout"))
                        {
                            timeout = Convert.ToDouble(arg.Split('=')[1]);
                        }
                    }

                    WriteLog("Stopping Service");
                    bool stopped = false;
                    if (Environment.OSVersion.Platform == PlatformID.Unix)
                    {
                        // The daemon's pid is read from this lock file through `cat`. A missing
                        // file gives empty output, which fails to parse, so no kill signal is
                        // sent.
                        string pidFileLoc = Path.Combine(installedDir, "serv.lock");
                        string pid = "", pid2 = "";
                        System.Diagnostics.ProcessStartInfo cmd = new System.Diagnostics.ProcessStartInfo();
                        cmd.FileName = "cat";
                        cmd.Arguments = pidFileLoc;
                        cmd.UseShellExecute = false;
                        cmd.CreateNoWindow = true;
                        cmd.RedirectStandardOutput = true;

                        using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(cmd))
                        {
                            pid = process.StandardOutput.ReadToEnd();
                            pid = pid.TrimEnd(Environment.NewLine.ToCharArray());
                        }
                        int pidNumber;
                        if (int.TryParse(pid, out pidNumber))
                        {
                            System.Diagnostics.ProcessStartInfo killCMD = new System.Diagnostics.ProcessStartInfo();
                            killCMD.FileName = "kill";
                            // Signal 15 (SIGTERM) asks the process to end. The wait covers only
                            // the `kill` command, not the daemon's exit.
                            killCMD.Arguments = "-15 " + pidNumber;
                            killCMD.UseShellExecute = false;
                            killCMD.CreateNoWindow = true;
                            killCMD.RedirectStandardOutput = true;

                            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(killCMD))
                            {
                                process.WaitForExit();
                            }
                        }
                        if (delay > 0)
                        {
                            WriteLog("Delaying");
                            System.Threading.Thread.Sleep(delay);
                        }

                        // Rechecks the lock file up to twice, 5 s apart. The service counts as
                        // stopped once the file is empty or missing, or holds a different pid than
                        // before. If the pid is unchanged after both checks, `stopped` stays false
                        // and the tool exits without restarting.
                        for (int i = 0; i < 2; i++)
                        {
                            cmd = new System.Diagnostics.ProcessStartInfo();
                            cmd.FileName = "cat";
                            cmd.Arguments = pidFileLoc;
                            cmd.UseShellExecute = false;
                            cmd.CreateNoWindow = true;
                            cmd.RedirectStandardOutput = true;

                            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(cmd))
                            {
                                pid2 = process.StandardOutput.ReadToEnd();
                                pid2 = pid2.TrimEnd(Environment.NewLine.ToCharArray());
                            }
                            if (string.IsNullOrEmpty(pid2))
                            {
                                stopped = true;
                                break;
                            }

                            if (pid != pid2)
                            {
                                stopped = true;
                                break;
                            }

                            System.Threading.Thread.Sleep(5000);
                        }
                    }
                    else
                    {
                        ServiceController sc = new ServiceController(serviceName);
                        TimeSpan fsTimeout = TimeSpan.FromMilliseconds(timeout);
                        // Stop is only requested here. A timeout while waiting is swallowed, and
                        // the final status after the delay decides the outcome instead.
                        sc.Stop();
                        try
                        {
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, fsTimeout);
                        }
                        catch (System.ServiceProcess.TimeoutException) { }
                        if (delay > 0)
                        {
                            WriteLog("Delaying");
                            System.Threading.Thread.Sleep(delay);
                        }
                        // Refresh is required because ServiceController caches Status until it is
                        // refreshed.
                        sc.Refresh();
                        stopped = sc.Status == ServiceControllerStatus.Stopped;
                    }

                    if (stopped)
                    {
                        #region Install
                        //install the package
                        WriteLog("Service Stopped");

                        try
                        {
                            WriteLog("Updating");
                            if (update)
                            {

                                try
                                {
                                    if (Directory.Exists(tempDirectory))
                                    {
                                        DirectoryInfo d = new DirectoryInfo(tempDirectory);

                                        List<UpdateFile> filesToBeMoved = new List<UpdateFile>();
                                        foreach (FileSystemInfo item in d.GetFileSystemInfos())
                                        {
                                            // Builds the full file list before copying, so the
                                            // lock check covers every target.
                                            filesToBeMoved.AddRange(GetFiles(item, installedDir));
                                        }

                                        // There are at most two passes. The first copies directly
                                        // only if no target is locked. Otherwise it waits 5 s, and
                                        // on the second pass (u = 1) a still-locked target is
                                        // moved aside to its `.remove` name, which frees the
                                        // original path for the copy.
                                        for (int u = 0; u < 2; u++)
                                        {
                                            if (CanCopyAllFiles(filesToBeMoved))
                                            {
                                                foreach (UpdateFile file in filesToBeMoved)
                                                {
                                                    if (!Directory.Exists(new FileInfo(file.to).Directory.FullName))
                                                    {
                                                        Directory.CreateDirectory(new FileInfo(file.to).Directory.FullName);
                                                    }
                                                    File.Copy(file.from, file.to, true);
                                                    WriteLog(string.Format("Copied {0} from {1} to {2}", file.name, file.from, file.to));
                                                }
                                                break;//all files was move successfully
                                            }
                                            else
                                            {
                                                System.Threading.Thread.Sleep(5000);
                                                WriteLog("Files in use try " + u);
                                                if (u > 0)
                                                {
                                                    WriteLog("Update files in use switching modes");
                                                    //rename all files
                                                    foreach (UpdateFile file in filesToBeMoved)
                                                    {
                                                        if (!Directory.Exists(new FileInfo(file.to).Directory.FullName))
                                                        {
                                                            Directory.CreateDirectory(new FileInfo(file.to).Directory.FullName);
                                                        }
                                                        if (File.Exists(file.to))
                                                        {
                                                            // A file in use can usually still be renamed, which
                                                            // is why this mode works when overwriting failed.
                                                            File.Move(file.to, file.rename);
                                                        }
                                                        File.Copy(file.from, file.to, true);
                                                        WriteLog(string.Format("Copied {0} from {1} to {2}", file.name, file.from, file.to));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        WriteLog(string.Format("Directory {0} does not exist", tempDirectory));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    WriteLog("Error1: " + ex.Message);
                                    // After a failed update the temp folder and `.remove` files
                                    // are kept, because the cleanup step is skipped.
                                    cleanUpdate = false;
                                }
                            }
                        }
                        catch { }
                        #endregion
                    }
                    else
                    {
                        // Returning here leaves the service stopped, and neither cleanup nor
                        // restart runs.
                        WriteLog("Service was not stopped");
                        return;
                    }
                    //remove inactive files
                    if (cleanUpdate)
                    {
                        if (Directory.Exists(tempDirectory))
                        {
                            // The staged files are deleted only after the update step, whether or
                            // not copying was requested.
                            Directory.Delete(tempDirectory, true);
                        }

                        DirectoryInfo d = new DirectoryInfo(installedDir);
                        // Searches the whole install tree for renamed files left by this run or by
                        // earlier ones. A file that is still locked is skipped silently and
                        // remains until a later run.
                        foreach (FileSystemInfo item in d.GetFileSystemInfos("*", SearchOption.AllDirectories))
                        {
                            if (item is FileInfo && (item as FileInfo).Extension == ".remove")
                            {
                                try
                                {
                                    (item as FileInfo).Delete();
                                }
                                catch { }
                            }
                        }
                        WriteLog("Cleaned temp directory");
                    }
                    //restart the process

                    WriteLog("Starting Service");
                    if (Environment.OSVersion.Platform == PlatformID.Unix)
                    {
                        string pidFileLoc = Path.Combine(installedDir, "serv.lock");
                        // The daemon is restarted through bash with mono-service, which is passed
                        // the same lock file used above to find the pid, the install folder as
                        // working directory, and the service executable.
                        string parms = string.Format("-c \"mono-service -l:{0} -d:{1} {2}\"", pidFileLoc, installedDir, Path.Combine(installedDir, "qInetSupervisorService.exe"));
                        WriteLog(parms);
                        System.Diagnostics.ProcessStartInfo bash = new System.Diagnostics.ProcessStartInfo() { FileName = "/bin/bash" };
                        bash.Arguments = parms;
                        bash.UseShellExecute = true;
                        bash.CreateNoWindow = true;
                        bash.RedirectStandardOutput = false;
                        using (System.Diagnostics.Process pro = System.Diagnostics.Process.Start(bash))
                        {
                            pro.WaitForExit();
                        }
                    }
                    else
                    {
                        ServiceController sc = new ServiceController(serviceName);
                        TimeSpan timeout2 = TimeSpan.FromMilliseconds(timeout);
                        sc.Start();
                        // If the service does not reach Running within the timeout, the exception
                        // goes to the outer handler, so "Service Started" is not logged.
                        sc.WaitForStatus(ServiceControllerStatus.Running, timeout2);

                    }


                    WriteLog("Service Started");
                }
                catch (Exception ex)
                {
                    // Any unhandled failure is logged and ends the run. Depending on where it
                    // happened, the service may be left stopped.
                    WriteLog("Error2: " + ex.Message);
                }
            }
        }
    }
}
