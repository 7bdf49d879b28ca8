using System;
using System.Net;

namespace BiominiAgentService
{
    public class PatientWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            // Timeout is in milliseconds: 10 * 60000 = 600000 ms per request.
            w.Timeout = 10 /*min*/ * 60000; //10minutes, for timeout before patient databas is ready
            return w;
        }
    }
}
