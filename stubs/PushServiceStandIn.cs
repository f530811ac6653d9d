// Stand-in for a browser vendor's Web Push service, which can't be had here: it hands out
// subscriptions as a browser does after subscribing, keeps each push message posted to them and
// answers 201 Created, or 410 Gone for an endpoint it never handed out. It does not decrypt.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace QuaraNo.Stubs
{
    public class PushServiceStandIn : IDisposable
    {
        public class Received
        {
            public string Endpoint, Authorization, CryptoKey, ContentEncoding;
            public byte[] Body;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<string, bool> endpoints = new ConcurrentDictionary<string, bool>();
        private readonly string prefix;

        public ConcurrentQueue<Received> Messages { get; } = new ConcurrentQueue<Received>();

        public PushServiceStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            prefix = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// A new subscription as a browser's PushSubscription serializes it, under "subscription".
        /// </summary>
        public string Subscribe()
        {
            var endpoint = prefix + "push/" + Guid.NewGuid().ToString("N");
            endpoints[endpoint] = true;
            using (var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256))
            {
                var q = key.ExportParameters(false).Q;
                var point = new byte[65];
                point[0] = 4;
                q.X.CopyTo(point, 1);
                q.Y.CopyTo(point, 33);
                var keys = new Dictionary<string, string> { { "p256dh", Base64Url(point) }, { "auth", Base64Url(RandomNumberGenerator.GetBytes(16)) } };
                return JsonConvert.SerializeObject(new { subscription = new { endpoint, expirationTime = (string)null, keys } });
            }
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var request = context.Request;
                var endpoint = prefix + request.Url.AbsolutePath.TrimStart('/');
                // Here any POST to a handed-out endpoint is taken and answered 201. The
                // Authorization and Crypto-Key headers are only recorded, and a missing TTL header
                // is not rejected. A real push service verifies the VAPID signature and requires
                // TTL.
                var known = request.HttpMethod == "POST" && endpoints.ContainsKey(endpoint);
                if (known)
                {
                    var body = new MemoryStream();
                    await request.InputStream.CopyToAsync(body);
                    Messages.Enqueue(new Received
                    {
                        Endpoint = endpoint,
                        Authorization = request.Headers["Authorization"],
                        CryptoKey = request.Headers["Crypto-Key"],
                        ContentEncoding = request.Headers["Content-Encoding"],
                        Body = body.ToArray(),
                    });
                }

                // The 201 carries no Location header, which a real push service returns for the
                // created message.
                context.Response.StatusCode = known ? 201 : 410;
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
