/*
 * Runs as a Windows service named APIAgentService. When started, it uses Util.execSql to write
 * Application.ProductVersion into the driver_version column of Sys_Status, then calls
 * Util.instanciateDevice. Stopping does nothing.
 */
using System.ServiceProcess;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Data.SqlClient;

// User Defined Namespaces
using org.daldalio.util;
using EvreRio;
using ElbeTra;
using System.Windows.Forms;
using System.Management;

namespace APIAgentService
{
    public partial class APIAgentService : ServiceBase
    {
        /////////////////////
        public APIAgentService()
        {
            InitializeComponent();


            this.components = new System.ComponentModel.Container();
            this.ServiceName = "APIAgentService";
        }

        /////////////////////
        protected override void OnStart(string[] args)
        {
            // The UPDATE has no WHERE clause, so it sets driver_version on every row of
            // Sys_Status, and it runs before instanciateDevice.
            Util.execSql("UPDATE [Sys_Status] Set [driver_version] = '"+Application.ProductVersion+"'");

            Util.instanciateDevice();
        }

        protected override void OnStop()
        {
        }	
    }
   }
