using System;
using System.Linq;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;

namespace BiominiAgentService
{
    class Program : ServiceBase
    {
        private bool serviceStarted;
        private Process process;
        private Thread workerThread;
        public static void Main(string[] args)
        {
            ServiceBase.Run(new Program());
        }

        /// <summary>
        /// Every backslash is doubled and a trailing one is added. Both launch sites append the
        /// executable name to this prefix.
        /// </summary>
        string exe_path = (System.Windows.Forms.Application.StartupPath + @"\").Replace(@"\", @"\\");

        public Program()
        {
        }

        /// <summary>
        /// Handler for start event, start the BiominiAgent here and set uo a thread to keep it running
        /// </summary>
        protected override void OnStart(string[] args)
        {
            process = Process.Start(exe_path + "BiominiAgent.exe");

           ThreadStart job = new ThreadStart(WorkerFunction);
            workerThread = new Thread(job);
            // Set before the thread starts, so the loop does not see false and exit at once.
            serviceStarted = true;
            workerThread.Start();
        }

        /// <summary>
        /// Handler for stop event, stop the BiominiAgent process that was started earlier
        /// </summary>
        protected override void OnStop()
        {
           serviceStarted = false;
            // Waits at most two minutes. The worker only sees the cleared flag once its current
            // ten-second sleep ends.
            workerThread.Join(new TimeSpan(0, 2, 0));
            if (!process.HasExited)   // the agent may have exited on its own
                process.Kill();
        }

        private void WorkerFunction()
        {
            while (serviceStarted)
            {
                // Matching is by name, so any BiominiAgent process counts as alive, not only the
                // one this service started.
                Process[] pname = Process.GetProcessesByName("BiominiAgent");
                if (pname.Length == 0) // BiominiAgent is dead, revive it
                {
                    process = Process.Start(exe_path + "BiominiAgent.exe");
                }

                Thread.Sleep(10000); // check if BiominiAgent is alive or not in every 10 seconds
            }
        }

        /// <summary>
        ///  Write log string text to log file on Output folder
        /// </summary>
        private void writeLog(string str)
        {
            string logData = DateTime.Now.ToString("HH:mm:ss.fff") + "::" + str;
            StreamWriter m_writer = new System.IO.StreamWriter(Application.StartupPath + "\\output\\" + DateTime.Now.ToString("yyyy-MM-dd") + ".log", true);

            m_writer.WriteLine(logData);
            m_writer.Close();
        }
    }
}
