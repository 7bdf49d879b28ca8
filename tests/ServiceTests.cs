/*
 * Tests start programs from build/ under mono, collecting every line they print into one shared
 * queue. Services are started through mono-service with a fresh lock file each time and stopped
 * with SIGTERM. Checks watch agent processes by name, poll an HTTP endpoint on localhost:8787, and
 * wait for expected lines of output. The tests check that the services start their agents, start
 * them again after they are killed, and stop when asked; one test also starts a database program
 * on port 1433 and waits for the status update and the creation of both COM objects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The services as their Main hands them to mono-service, each run from build/ as README says.
public class ServiceTests
{
    /// <summary>
    /// From the test assembly's directory two levels up, then into build: an assembly in
    /// /x/tests/bin gives /x/build.
    /// </summary>
    private static readonly string build = Path.GetFullPath(Path.Combine(
        Path.GetDirectoryName(new Uri(typeof(ServiceTests).Assembly.CodeBase).LocalPath), "..", "..", "build"));

    /// <summary>
    /// The queue is shared by all processes and all tests and is never emptied, so Printed can also
    /// match lines from an earlier process. It is concurrent because output events arrive on other
    /// threads.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentQueue<string> output = new System.Collections.Concurrent.ConcurrentQueue<string>();

    // Starts a program of build/ under Mono, as README says, its output lines collected.
    private static Process Start(string program, string arguments)
    {
        // The program path is quoted so that spaces in it survive, and MONO_PATH lets the program
        // load assemblies that sit in build.
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(build, program) + "\" " + arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        info.EnvironmentVariables["MONO_PATH"] = build;
        Process p = Process.Start(info);
        // A null Data marks the end of the stream and is not queued.
        p.OutputDataReceived += (sender, line) => { if (line.Data != null) output.Enqueue(line.Data); };
        p.BeginOutputReadLine();
        return p;
    }

    private static Process StartService(string exe, string options = "")
    {
        // A new GUID-named lock file on each start keeps mono-service from sharing a lock with any
        // other run.
        return Start("mono-service.exe", "-l:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock") + " " + options + " \"" + Path.Combine(build, exe) + "\"");
    }

    private static bool Printed(string text, int seconds)
    {
        // The queue is polled every 250 ms, four times per second, so 10 seconds allows 40 checks.
        for (int i = 0; i < seconds * 4; i++, Thread.Sleep(250))
            if (output.Any(line => line.Contains(text)))
                return true;
        return false;
    }

    /// <summary>
    /// It posts a form body to getSDKVersion and returns the answer, or null when the request
    /// throws WebException, which the tests treat as no agent answering.
    /// </summary>
    private static string Agent()
    {
        try
        {
            using (var client = new System.Net.WebClient())
                return client.UploadString("http://localhost:8787/getSDKVersion", "moduletype=SUPREMA_SDK2");
        }
        catch (System.Net.WebException)
        {
            return null;
        }
    }

    private static void Stop(Process service)
    {
        // The service gets SIGTERM and up to 60 seconds to exit. If it is still running it is
        // killed before the assert fails, so it cannot outlive the test.
        Process.Start("kill", "-TERM " + service.Id).WaitForExit();
        bool stopped = service.WaitForExit(60000);
        if (!stopped)
            service.Kill();
        Assert.True(stopped, "the service did not stop");
    }

    private static int[] Running(string name)
    {
        return Process.GetProcessesByName(name).Select(p => p.Id).ToArray();
    }

    /// <summary>
    /// When the condition never holds, the ids as they stand at the end are returned, so the
    /// caller's asserts report the failure.
    /// </summary>
    private static int[] WaitFor(Func<int[], bool> condition, string name, int seconds)
    {
        for (int i = 0; i < seconds * 4; i++)
        {
            int[] ids = Running(name);
            if (condition(ids))
                return ids;
            Thread.Sleep(250);
        }
        return Running(name);
    }

    [Fact]
    public void BiominiAgentServiceKeepsBiominiAgentRunning()
    {
        Process service = StartService("BiominiAgentService.exe");
        try
        {
            int[] first = WaitFor(ids => ids.Length > 0, "BiominiAgent", 10);
            Assert.Single(first);
            // Waiting 11 seconds lets the service run through its checks; the same single process
            // must still be there afterwards.
            Thread.Sleep(11000);
            Assert.Equal(first, Running("BiominiAgent"));   // no second copy while it runs

            Process.GetProcessById(first[0]).Kill();
            // The wait is over only when exactly one agent runs again and its id differs from the
            // killed one.
            int[] revived = WaitFor(ids => ids.Length == 1 && ids[0] != first[0], "BiominiAgent", 12);
            Assert.Single(revived);
            Assert.NotEqual(first[0], revived[0]);
            Process.GetProcessById(revived[0]).Kill();   // gone on its own just before the service stops
        }
        finally
        {
            Stop(service);
        }
        Assert.Empty(Running("BiominiAgent"));
    }

    [Fact]
    public void APIAgentServiceKeepsAPIAgentRunning()
    {
        Process service = StartService("APIAgentService.exe");
        try
        {
            // The agent gets up to 40 polls of 250 ms, about 10 seconds, to start answering.
            for (int i = 0; i < 40 && Agent() == null; i++)
                Thread.Sleep(250);
            Assert.Equal("BioStar 2 SDK stand-in 1.0.0.0", Agent());

            // pkill -f matches against the full command line, and the escaped dot matches only a
            // literal ".".
            Process.Start("pkill", "-f APIAgent\\.exe").WaitForExit();
            Thread.Sleep(500);
            Assert.Null(Agent());
            // A 12-second window for the service to notice the agent is gone and start it again.
            for (int i = 0; i < 48 && Agent() == null; i++)
                Thread.Sleep(250);
            Assert.NotNull(Agent());
            Thread.Sleep(11000);   // under Mono the copy started last has exited by now
        }
        finally
        {
            Stop(service);
            // Any agent copy that is still running after the service stops is removed here.
            Process.Start("pkill", "-f APIAgent\\.exe").WaitForExit();
        }
    }

    [Fact]
    public void APIAgentServiceRecordsTheDriverVersionAndBringsUpTheDevices()
    {
        Process database = Start("SqlServer.exe", "1433");
        Process service = null;
        try
        {
            Assert.True(Printed("SQL Server stand-in listening on 127.0.0.1:1433", 10));
            // -n: gives the service its name for mono-service.
            service = StartService("APIAgentService.exe", "-n:APIAgentService");
            // The match needs only this prefix, so the rest of the version text is left unchecked.
            Assert.True(Printed("UPDATE [Sys_Status] Set [driver_version] = '1.0.0", 20));
            Assert.True(Printed("COM Object SDK1 is created.", 10));
            Assert.True(Printed("COM Object SDK2 is created.", 10));
        }
        finally
        {
            if (service != null)
                Stop(service);
            database.Kill();
        }
    }
}
