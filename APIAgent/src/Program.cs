/*
 * Exposes SupremaController over HTTP. Main takes the listener prefix from the "prefix" app
 * setting. Serve handles requests one after another with a single controller, so anything that
 * controller keeps carries over between requests. Call finds the method by reflection and runs
 * Initialise_BSSDK with the same parameters before it. Every outcome, errors included, goes back
 * as UTF-8 text.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;

namespace APIAgent
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Serve(ConfigurationManager.AppSettings["prefix"] ?? "http://localhost:8787/");
        }

        // Serves one SupremaController call a request, one request at a time: method = URL path,
        // parameters = query string plus url-encoded form body, reply = the method's string.
        public static void Serve(string prefix)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("APIAgent listening on " + prefix);
            SupremaController controller = new SupremaController(new NameValueCollection());
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                NameValueCollection parameters = HttpUtility.ParseQueryString(context.Request.Url.Query);
                // Body values are added after the query's, so a name given in both reads back as
                // both values joined by a comma.
                if (context.Request.HasEntityBody)
                    using (StreamReader body = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                        parameters.Add(HttpUtility.ParseQueryString(body.ReadToEnd()));
                // Only the outer slashes are trimmed: "/ReadLogs/" gives "ReadLogs", while "a/b"
                // keeps its slash and matches no method.
                byte[] reply = Encoding.UTF8.GetBytes(Call(controller, context.Request.Url.AbsolutePath.Trim('/'), parameters));
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.ContentLength64 = reply.Length;
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        public static string Call(SupremaController controller, string method, NameValueCollection parameters)
        {
            // A method matches only if it takes exactly one NameValueCollection, and the name is
            // compared case-sensitively.
            MethodInfo call = typeof(SupremaController).GetMethod(method, new Type[] { typeof(NameValueCollection) });
            if (call == null || call.ReturnType != typeof(string))
                return "ERROR: unknown method '" + method + "'";
            try
            {
                // A non-empty result from Initialise_BSSDK is sent back in place of the requested
                // method's result.
                string error = controller.Initialise_BSSDK(parameters);
                if (error != "")
                    return error;
                return (string)call.Invoke(controller, new object[] { parameters });
            }
            catch (TargetInvocationException e)
            {
                // Exceptions raised inside Invoke arrive wrapped in TargetInvocationException, and
                // only the inner message is returned.
                return "ERROR " + method + " EXCEPTION: " + e.InnerException.Message;
            }
        }
    }
}
