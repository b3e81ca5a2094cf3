/*
 * Gives the tests their HTTP side. FreePort gets an unused loopback port from the OS, and Listen
 * opens an HttpListener on /taxinfo/ at such a port. ReceivePost waits for one request on that
 * listener and returns its form fields. Test parallelism is turned off for the whole assembly.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The tests share the registry key and MainLogic's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.bratanix.Tests
{
    /// <summary>Loopback peers of the tests' own.</summary>
    static class Loopback
    {
        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            // The listener is stopped so that the caller can bind the port. Nothing holds the port
            // between here and that bind.
            l.Stop();
            return port;
        }

        public static HttpListener Listen(out string url)
        {
            url = string.Format("http://127.0.0.1:{0}/taxinfo/", FreePort());
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            return listener;
        }

        /// <summary>Waits for one post, answers 200 and gives its decoded form fields.</summary>
        public static Dictionary<string, string> ReceivePost(HttpListener listener, int timeout)
        {
            // The async form lets the wait give up after timeout milliseconds instead of blocking
            // forever.
            var context = listener.GetContextAsync();
            Assert.True(context.Wait(timeout), "no post arrived");
            string body;
            using (StreamReader sr = new StreamReader(context.Result.Request.InputStream)) body = sr.ReadToEnd();
            // Closing the response sends status 200, which lets the sender's GetResponse return.
            context.Result.Response.Close();
            // Encoded names and values carry no raw '&' or '=', so the splits are exact. A pair
            // without '=' or a repeated name would throw here.
            return body.Split('&').Select(p => p.Split('=')).ToDictionary(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p[1]));
        }
    }
}
