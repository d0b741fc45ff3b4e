// Stand-in for the portal's update server, which cannot be had here. It serves one manifest file on
// 127.0.0.1 and signs it with a key of its own, made at start (RSA-SHA256, PKCS#1).
//   mono UpdateServer.exe PORT surum.json
// The first line it writes is its public key XML, for LANDATIX_PUBLIC_KEY; then one line a request:
// the path and the status.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

static class UpdateServer
{
    static void Main(string[] args)
    {
        var rsa = RSA.Create();
        rsa.KeySize = 2048;
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine(rsa.ToXmlString(false));
        while (true)
        {
            HttpListenerContext c = listener.GetContext();
            string path = c.Request.Url.AbsolutePath;
            byte[] answer = null;
            if (path == "/guncelleme/surum.json" || path == "/guncelleme/surum.json.sig")
            {
                // Read on every request, so an edited file is served at once.
                byte[] body = File.ReadAllBytes(args[1]);
                if (path.EndsWith(".sig")) answer = Encoding.ASCII.GetBytes(Convert.ToBase64String(rsa.SignData(body, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
                else
                {
                    string tag;
                    using (SHA256 sha = SHA256.Create()) tag = "\"" + BitConverter.ToString(sha.ComputeHash(body)).Replace("-", "") + "\"";
                    c.Response.AddHeader("ETag", tag);
                    if (c.Request.Headers["If-None-Match"] == tag) c.Response.StatusCode = 304;
                    else answer = body;
                }
            }
            else c.Response.StatusCode = 404;
            if (answer != null) c.Response.OutputStream.Write(answer, 0, answer.Length);
            Console.WriteLine(path + " " + c.Response.StatusCode);
            c.Response.Close();
        }
    }
}
