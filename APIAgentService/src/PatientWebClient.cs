using System;
using System.Net;

namespace APIAgentService
{
    public class PatientWebClient : WebClient
    {
        /// <summary>
        /// WebClient has no timeout setting, so each request is adjusted here.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = 600000; //Setting 10 min timeout for the webrequest made using WebClient            
            return w;
        }
    }
}
