// Stand-in for the web server that receives the post, which we don't have: listens on the
// loopback URL given, and for each POST to its path writes the decoded form fields, one
// NAME=value a line, to standard output or to the file given, then answers 200.
// Usage: mono PostReceiverStub.exe http://127.0.0.1:PORT/PATH [FILE]
namespace com.bratanix.stubs
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;

    static class PostReceiverStub
    {
        static void Main(string[] args)
        {
            Uri url = new Uri(args[0]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", url.Port));
            listener.Start();
            Console.WriteLine("Post receiver stand-in on {0}", url);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                bool ours = ctx.Request.HttpMethod == "POST" && ctx.Request.Url.AbsolutePath == url.AbsolutePath;
                if (ours)
                {
                    string body;
                    using (StreamReader sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
                    StringBuilder sb = new StringBuilder();
                    foreach (string pair in body.Split('&'))
                    {
                        int eq = pair.IndexOf('=');
                        if (eq < 0) continue;
                        sb.AppendFormat("{0}={1}\n", WebUtility.UrlDecode(pair.Substring(0, eq)), WebUtility.UrlDecode(pair.Substring(eq + 1)));
                    }
                    if (args.Length > 1) File.AppendAllText(args[1], sb.ToString());
                    else Console.Write(sb);
                }
                ctx.Response.StatusCode = ours ? 200 : 404;
                ctx.Response.Close();
            }
        }
    }
}
