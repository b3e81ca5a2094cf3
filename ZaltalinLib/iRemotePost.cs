namespace com.bratanix
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;

    public delegate void PostErrorHandler(object sender, Exception exception);

    /// <summary>
    /// Posts the pairs of VarNames and VarValues whose name is not null as form fields to a URL.
    /// </summary>
    public class iRemotePost
    {
        private readonly IWebProxy m_Proxy;
        private readonly String m_Url;

        /// <summary>Milliseconds to wait for the answer.</summary>
        public int Timeout = 100000;
        public String[] VarNames;
        public String[] VarValues;

        /// <summary>Raised with the exception when a post fails.</summary>
        public event PostErrorHandler PostError;

        /// <param name="proxy">The proxy to post through; null keeps the system's default.</param>
        public iRemotePost(IWebProxy proxy, String url)
        {
            this.m_Proxy = proxy;
            this.m_Url = url;
        }

        public void Send()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < this.VarNames.Length; ++i)
                {
                    if (this.VarNames[i] == null) continue;
                    if (sb.Length > 0) sb.Append('&');
                    sb.AppendFormat("{0}={1}", WebUtility.UrlEncode(this.VarNames[i]), WebUtility.UrlEncode(this.VarValues[i] ?? String.Empty));
                }
                byte[] body = Encoding.UTF8.GetBytes(sb.ToString());

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.m_Url);
                if (this.m_Proxy != null) request.Proxy = this.m_Proxy;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = body.Length;
                request.Timeout = this.Timeout;
                request.ReadWriteTimeout = this.Timeout;

                using (Stream rs = request.GetRequestStream())
                {
                    rs.Write(body, 0, body.Length);
                }
                using (request.GetResponse())
                {
                }
            }
            catch (Exception exc)
            {
                PostErrorHandler handler = this.PostError;
                if (handler != null) handler(this, exc);
            }
        }
    }
}
