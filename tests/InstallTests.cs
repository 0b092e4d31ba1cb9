/*
 * Integration tests that copy the program folder named by the assembly's InstallDir metadata into
 * a fresh temp folder, then drive the service through mono-service and the update tool through
 * mono. The service's state is read from the lock file, which holds its process id, and from the
 * text files under Logs. The constructor copies the files and Dispose sends SIGTERM to any service
 * still running, waits for the lock file to go, then deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

// Each test works on a fresh copy of the install folder, in a folder whose name a URI escapes, and
// starts the programs as their users do.
public class InstallTests : IDisposable
{
    /// <summary>
    /// The "B" format puts braces round the GUID, and the GUID keeps each test's folder unique.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("B"));
    string Lock => Path.Combine(dir, "serv.lock");

    public InstallTests()
    {
        // First throws if the InstallDir key is absent; only top-level files are copied, not
        // subfolders.
        string source = typeof(InstallTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "InstallDir").Value;
        Directory.CreateDirectory(dir);
        foreach (string file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }
    }

    public void Dispose()
    {
        // Without this stop, a failed test would leave the service running from a deleted folder.
        if (File.Exists(Lock))
        {
            Run("kill", "-15 " + Pid());
            Until(() => !File.Exists(Lock));
        }
        Directory.Delete(dir, true);
    }

    static void Run(string file, string args)
    {
        using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
        {
            // Fails after 60 seconds, with the command line as the message; the exit code is not
            // checked.
            Assert.True(p.WaitForExit(60000), file + " " + args);
        }
    }

    /// <summary>
    /// Polls up to 200 times at 100 ms, about 20 seconds, then returns one final check.
    /// </summary>
    static bool Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++)
        {
            Thread.Sleep(100);
        }
        return done();
    }

    string Pid() => File.ReadAllText(Lock).Trim();

    string Log(string prefix) => string.Concat(Directory.GetFiles(Path.Combine(dir, "Logs"), prefix + "_*.txt").Select(File.ReadAllText));

    /// <summary>
    /// Gives an empty string until Logs exists, because GetFiles would throw on a missing folder.
    /// </summary>
    string ServiceLog => Directory.Exists(Path.Combine(dir, "Logs")) ? Log("InetSupervisorService") : "";

    void StartService(string expected)
    {
        Run("mono-service", string.Format("-l:{0} -d:{1} {1}/qInetSupervisorService.exe", Lock, dir));
        Assert.True(Until(() => File.Exists(Lock) && ServiceLog.Contains(expected)), ServiceLog);
    }

    string Reboot(string args)
    {
        Run("mono", Path.Combine(dir, "ServiceReboot.exe") + " " + args);
        // Returns all updateLog text gathered after the tool has exited.
        return Log("updateLog");
    }

    [Fact]
    public void ServiceStartsWithoutTshAndStopsOnTerm()
    {
        StartService("No tsh file");
        Assert.Contains("Service unable to start", ServiceLog);

        Run("kill", "-15 " + Pid());
        Assert.True(Until(() => !File.Exists(Lock) && ServiceLog.Contains("Service Stop Error")), ServiceLog);
        Assert.Contains("service stopping", ServiceLog);
    }

    [Fact]
    public void ServiceStartWithTshIsRefusedByLicenceCheck()
    {
        File.WriteAllText(Path.Combine(dir, "tsh"), "not a licence");
        StartService("failed tsh");
    }

    [Fact]
    public void UpdateReplacesFilesCleansUpAndRestartsService()
    {
        StartService("No tsh file");
        string oldPid = Pid();
        Directory.CreateDirectory(Path.Combine(dir, "tempInstall", "sub"));
        File.WriteAllText(Path.Combine(dir, "tempInstall", "top.txt"), "top");
        File.WriteAllText(Path.Combine(dir, "tempInstall", "sub", "inner.txt"), "inner");
        File.WriteAllText(Path.Combine(dir, "x.remove"), "stale");

        // Expects tempInstall, subfolders included, to be merged into the install folder and
        // deleted, *.remove files to be deleted, and the service to be restarted under a new
        // process id.
        string log = Reboot("-service=qInetSupervisorService -update=true -cleanUpdate=true -delay=0");

        Assert.EndsWith("Service Started", log);
        Assert.Equal("top", File.ReadAllText(Path.Combine(dir, "top.txt")));
        Assert.Equal("inner", File.ReadAllText(Path.Combine(dir, "sub", "inner.txt")));
        Assert.False(Directory.Exists(Path.Combine(dir, "tempInstall")));
        Assert.False(File.Exists(Path.Combine(dir, "x.remove")));
        Assert.True(Until(() => File.Exists(Lock) && Pid() != oldPid));
        Assert.True(Until(() => !Directory.Exists("/proc/" + oldPid)));
    }

    [Fact]
    public void UpdateToolErrorPaths()
    {
        StartService("No tsh file");
        string pid = Pid();

        // A non-numeric delay is logged as Error2 and leaves the service running with the same
        // process id.
        Assert.Contains("Error2:", Reboot("-delay=soon"));
        Assert.Equal(pid, Pid());

        // Without tempInstall the update logs the missing folder, yet the service is still
        // restarted.
        string log = Reboot("-update=true -delay=0");
        Assert.Contains(string.Format("Directory {0} does not exist", Path.Combine(dir, "tempInstall")), log);
        Assert.True(Until(() => File.Exists(Lock) && Pid() != pid));
    }
}
