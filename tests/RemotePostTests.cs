/*
 * Checks iRemotePost against a local HttpListener. Send must post only the pairs whose name is not
 * null, with the values intact after URL-encoding. A post to a port with no listener must end in
 * PostError rather than an exception.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace com.bratanix.Tests
{
    public class RemotePostTests
    {
        [Fact]
        public void SendPostsTheNamedPairsAsFormFields()
        {
            string url;
            using (var listener = Loopback.Listen(out url))
            {
                iRemotePost irp = new iRemotePost(null, url);
                irp.VarNames = new string[] { "PCK1", null, "X2" };
                // The value holds '&', '=', CRLF and '+', which only URL-encoding keeps intact.
                // The null value is posted as empty.
                irp.VarValues = new string[] { "Αθήνα & a=b\r\n+", "left out", null };
                Exception error = null;
                irp.PostError += (sender, exception) => error = exception;

                // Send blocks until the response arrives, so it runs on another thread while this
                // one answers.
                var send = System.Threading.Tasks.Task.Run(() => irp.Send());
                Dictionary<string, string> fields = Loopback.ReceivePost(listener, 10000);
                send.Wait(10000);

                Assert.Null(error);
                // The pair with the null name is absent from the post.
                Assert.Equal(new Dictionary<string, string> { { "PCK1", "Αθήνα & a=b\r\n+" }, { "X2", "" } }, fields);
            }
        }

        [Fact]
        public void SendRaisesPostErrorWhenNothingListens()
        {
            // FreePort released the port, so the connection is refused.
            iRemotePost irp = new iRemotePost(null, string.Format("http://127.0.0.1:{0}/taxinfo/", Loopback.FreePort()));
            irp.VarNames = new string[] { "USER" };
            irp.VarValues = new string[] { "1" };
            Exception error = null;
            irp.PostError += (sender, exception) => error = exception;

            // Send catches the failure itself, so this call does not throw.
            irp.Send();

            Assert.NotNull(error);
        }
    }
}
