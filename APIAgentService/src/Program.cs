/*
 * Hosts the service that keeps an external APIAgent.exe, found next to the service executable,
 * running. OnStart launches the agent and a watchdog thread that checks every 10 seconds for a
 * process named APIAgent and starts one if none exists. OnStop clears the shared flag, waits up to
 * two minutes for the watchdog, then kills the last agent it started. Main runs this service and a
 * second one in the same process.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.IO;

using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace APIAgentService
{
    class Program : ServiceBase
    {
        /// <summary>
        /// Written by OnStart and OnStop and read by the watchdog loop, which exits at its next
        /// check after the flag is cleared.
        /// </summary>
        bool serviceStarted = false;
        /// <summary>
        /// Every backslash is doubled, so a startup path C:\Svc becomes C:\\Svc\\ before the
        /// executable name is appended.
        /// </summary>
        string exe_path = (Application.StartupPath + "\\").Replace("\\", "\\\\");
        Process process;
        Thread workerThread;

        static void Main(string[] args)
        {
            ServiceBase.Run(new ServiceBase[] { new Program(), new APIAgentService() });
        }

        public Program()
        {
            this.ServiceName = "LORRITOR APIAgent Service";   // as installed: the process runs two services
        }
        protected override void OnStart(string[] args)
        {
            process = Process.Start(exe_path + "APIAgent.exe");

            ThreadStart start = new ThreadStart(WorkerFunction);
            workerThread = new Thread(start);
            // Set before the thread starts, so the loop does not see false and exit at once.
            serviceStarted = true;
            workerThread.Start();
        }
        protected override void OnStop()
        {
            serviceStarted = false;
            // The loop wakes at most every 10 seconds, so it normally ends well within this
            // two-minute wait.
            workerThread.Join(new TimeSpan(0, 2, 0));
            if (!process.HasExited)   // the agent may have exited on its own
                process.Kill();
        }
        private void WorkerFunction()
        {
            while (serviceStarted)
            {
                // Matches by name only, so any running APIAgent process, even one not started
                // here, stops a restart.
                Process[] pname = Process.GetProcessesByName("APIAgent");
                if (pname.Length == 0)

                {
                    process = Process.Start(exe_path + "APIAgent.exe");
                }



                Thread.Sleep(10000);

            }
        }

        private void writeLog(string str)
        {
            string data = DateTime.Now.ToString("HH:mm:ss.fff") + "::" + str;

            // Appends to a per-day file named by the yyyy-MM-dd pattern under the output folder,
            // one line per call such as 14:03:07.250::message.
            StreamWriter s = new StreamWriter(Application.StartupPath + "\\output\\" + DateTime.Now.ToString("yyyy-MM-dd") + ".log", true);
            s.WriteLine(data);
            s.Close();
        }
    }
}
