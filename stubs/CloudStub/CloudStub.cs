// Stand-in for the cloud HTTPS API that the agent talks to.
// For local runs and tests only: it computes nothing and holds no canned answers.
// Every request is recorded as a file in <folder>; replies come only from
// reply-<sanitised path>.txt files that a run writes there (first line: status
// code, rest: body). Without one the reply is 200 "{}". The licence-status
// request is always refused with 403.
// Usage: mono CloudStub.exe <port> <folder> <certificate.pfx> [pfx password]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

internal static class CloudStub
{
    private static string folder;
    private static X509Certificate2 cert;
    private static int counter;

    private static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: CloudStub.exe <port> <folder> <certificate.pfx> [pfx password]");
            return 2;
        }
        int port = int.Parse(args[0]);
        folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        cert = new X509Certificate2(args[2], args.Length > 3 ? args[3] : "");
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("cloud stand-in listening on https://localhost:" + port + "/ recording to " + folder);
        Console.Out.Flush();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            ThreadPool.QueueUserWorkItem(_ => Handle(client));
        }
    }

    private static void Handle(TcpClient client)
    {
        try
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream(), false))
            {
                ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                Serve(ssl);
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("connection error: " + e.Message
                + (e.InnerException != null ? " (" + e.InnerException.Message + ")" : ""));
        }
    }

    private static void Serve(Stream s)
    {
        string requestLine = ReadLine(s);
        if (string.IsNullOrEmpty(requestLine)) return;
        string[] parts = requestLine.Split(' ');
        string method = parts[0];
        string path = parts.Length > 1 ? parts[1] : "/";
        var headers = new List<string>();
        int length = 0;
        bool expectContinue = false;
        string line;
        while (!string.IsNullOrEmpty(line = ReadLine(s)))
        {
            headers.Add(line);
            int colon = line.IndexOf(':');
            if (colon > 0 && line.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                length = int.Parse(line.Substring(colon + 1).Trim());
            if (line.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase) && line.IndexOf("100-continue", StringComparison.OrdinalIgnoreCase) > 0)
                expectContinue = true;
        }
        if (expectContinue)
        {
            byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
            s.Write(cont, 0, cont.Length);
            s.Flush();
        }
        byte[] body = new byte[length];
        int got = 0;
        while (got < length)
        {
            int n = s.Read(body, got, length - got);
            if (n <= 0) throw new IOException("connection closed before end of body");
            got += n;
        }

        string name = Sanitise(path);
        var record = new StringBuilder();
        record.Append(method).Append(' ').Append(path).Append('\n');
        foreach (string h in headers) record.Append(h).Append('\n');
        record.Append('\n').Append(Encoding.UTF8.GetString(body));
        string file = Path.Combine(folder, "request-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")
            + "-" + Interlocked.Increment(ref counter) + "-" + name + ".txt");
        File.WriteAllText(file, record.ToString(), new UTF8Encoding(false));

        int code = 200;
        byte[] reply = Encoding.UTF8.GetBytes("{}");
        string replyFile = Path.Combine(folder, "reply-" + name + ".txt");
        if (name == "license_status")
        {
            code = 403;
            reply = Encoding.UTF8.GetBytes("{\"error\":\"licence refused by the stand-in\"}");
        }
        else if (File.Exists(replyFile))
        {
            byte[] all = File.ReadAllBytes(replyFile);
            int nl = Array.IndexOf(all, (byte)'\n');
            if (nl < 0) nl = all.Length;
            code = int.Parse(Encoding.UTF8.GetString(all, 0, nl).Trim());
            reply = new byte[Math.Max(0, all.Length - nl - 1)];
            Array.Copy(all, Math.Min(nl + 1, all.Length), reply, 0, reply.Length);
        }

        string head = "HTTP/1.1 " + code + " " + (code < 400 ? "OK" : "Error") + "\r\n"
            + "Content-Type: application/json; charset=utf-8\r\n"
            + "Content-Length: " + reply.Length + "\r\n"
            + "Connection: close\r\n\r\n";
        byte[] headBytes = Encoding.ASCII.GetBytes(head);
        s.Write(headBytes, 0, headBytes.Length);
        s.Write(reply, 0, reply.Length);
        s.Flush();
    }

    // Reads one line of bytes up to LF (CR removed); null at end of stream.
    private static string ReadLine(Stream s)
    {
        var bytes = new List<byte>();
        int b;
        while ((b = s.ReadByte()) >= 0 && b != '\n') bytes.Add((byte)b);
        if (b < 0 && bytes.Count == 0) return null;
        if (bytes.Count > 0 && bytes[bytes.Count - 1] == '\r') bytes.RemoveAt(bytes.Count - 1);
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    private static string Sanitise(string path)
    {
        int q = path.IndexOf('?');
        if (q >= 0) path = path.Substring(0, q);
        if (path.StartsWith("/")) path = path.Substring(1);
        var sb = new StringBuilder();
        foreach (char c in path)
        {
            bool keep = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                || c == '-' || c == '_' || c == '.';
            sb.Append(keep ? c : '_');
        }
        return sb.Length == 0 ? "_root" : sb.ToString();
    }
}
