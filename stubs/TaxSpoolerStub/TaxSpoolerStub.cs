// Stand-in for the signing server TaxSpooler, which we don't have: listens on 127.0.0.1 at the
// given port, reads the 64-byte request that MainLogic sends and, to request code 11 (byte 3),
// answers code 0 and the bytes of the given file; to any other request, code 1 and no payload.
// Usage: mono TaxSpoolerStub.exe PORT FILE
namespace com.bratanix.stubs
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;

    static class TaxSpoolerStub
    {
        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("TaxSpooler stand-in on {0}", listener.LocalEndpoint);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream ns = client.GetStream())
                {
                    byte[] request = new byte[64];
                    int r = 0, n;
                    while (r < request.Length && (n = ns.Read(request, r, request.Length - r)) > 0) r += n;
                    if (r < request.Length) continue;

                    byte[] payload = request[3] == 11 ? File.ReadAllBytes(args[1]) : new byte[0];
                    int code = request[3] == 11 ? 0 : 1;
                    // The header and the payload go out in one write, as one answer.
                    byte[] answer = new byte[8 + payload.Length];
                    BitConverter.GetBytes(IPAddress.HostToNetworkOrder(code)).CopyTo(answer, 0);
                    BitConverter.GetBytes(IPAddress.HostToNetworkOrder(payload.Length)).CopyTo(answer, 4);
                    payload.CopyTo(answer, 8);
                    ns.Write(answer, 0, answer.Length);
                    Console.WriteLine("request {0}: code {1}, {2} bytes", request[3], code, payload.Length);
                }
            }
        }
    }
}
