using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The services as their Main hands them to mono-service, each run from build/ as README says.
public class ServiceTests
{
    private static readonly string build = Path.GetFullPath(Path.Combine(
        Path.GetDirectoryName(new Uri(typeof(ServiceTests).Assembly.CodeBase).LocalPath), "..", "..", "build"));

    private static Process StartService(string exe, string lockFile)
    {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(build, "mono-service.exe") + "\" -l:" + lockFile + " \"" + Path.Combine(build, exe) + "\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        return Process.Start(info);
    }

    private static void Stop(Process service)
    {
        Process.Start("kill", "-TERM " + service.Id).WaitForExit();
        Assert.True(service.WaitForExit(60000), "the service did not stop");
    }

    private static int[] Running(string name)
    {
        return Process.GetProcessesByName(name).Select(p => p.Id).ToArray();
    }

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
        Process service = StartService("BiominiAgentService.exe", Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock"));
        try
        {
            int[] first = WaitFor(ids => ids.Length > 0, "BiominiAgent", 10);
            Assert.Single(first);
            Thread.Sleep(11000);
            Assert.Equal(first, Running("BiominiAgent"));   // no second copy while it runs

            Process.GetProcessById(first[0]).Kill();
            int[] revived = WaitFor(ids => ids.Length == 1 && ids[0] != first[0], "BiominiAgent", 12);
            Assert.Single(revived);
            Assert.NotEqual(first[0], revived[0]);
        }
        finally
        {
            Stop(service);
        }
        Assert.Empty(Running("BiominiAgent"));
    }
}
