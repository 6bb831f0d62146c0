// Stand-in for the missing EmbeddedHttpServer library: only the members this back end calls.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace EmbeddedHttpServer.Exceptions
{
    /// <summary>An error answered with its status and message.</summary>
    public class HttpErrorException : Exception
    {
        public HttpStatusCode StatusCode { get; }
        public bool Logged { get; }
        public HttpErrorException(HttpStatusCode status) : this(status, null, false) { }
        public HttpErrorException(HttpStatusCode status, string message) : this(status, message, false) { }
        public HttpErrorException(HttpStatusCode status, string message, bool logged) : base(message ?? status.ToString())
        {
            StatusCode = status;
            Logged = logged;
        }
    }
}

namespace EmbeddedHttpServer.Core
{
    /// <summary>Counts failed and successful attempts per remote address; an address with MaxFails failures
    /// in a row is refused for BlockTime after its last one.</summary>
    public class HttpGuard
    {
        public const int MaxFails = 10;
        public static readonly TimeSpan BlockTime = TimeSpan.FromMinutes(5);
        public ConcurrentDictionary<string, int> Fails { get; } = new ConcurrentDictionary<string, int>();
        private readonly ConcurrentDictionary<string, DateTime> lastFails = new ConcurrentDictionary<string, DateTime>();
        public void AddFail(IPAddress address)
        {
            Fails.AddOrUpdate(address.ToString(), 1, (k, n) => n + 1);
            lastFails[address.ToString()] = DateTime.UtcNow;
        }
        public void AddSuccess(IPAddress address) => Fails.TryRemove(address.ToString(), out _);
        public bool IsBlocked(IPAddress address) => Fails.TryGetValue(address.ToString(), out var n) && n >= MaxFails
            && lastFails.TryGetValue(address.ToString(), out var last) && DateTime.UtcNow - last < BlockTime;
    }

    /// <summary>The embedded server's identity: a self-signed certificate made at start, and its guard.</summary>
    public class HttpServer
    {
        public X509Certificate2 SSLCertificate { get; }
        public HttpGuard Guard { get; } = new HttpGuard();
        public HttpServer()
        {
            using var key = RSA.Create(2048);
            var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SSLCertificate = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        }
    }

    public class HttpUsage { }

    public class HttpRequest
    {
        public HttpListenerRequest Inner { get; }
        public HttpServer HttpServer { get; }
        public object Session { get; set; }
        public IPEndPoint RemoteEndpoint => Inner.RemoteEndPoint;
        public bool IsProxy => Inner.Headers["X-Forwarded-For"] != null;
        public HttpRequest(HttpListenerRequest inner, HttpServer server) { Inner = inner; HttpServer = server; }
    }

    /// <summary>The answer an endpoint configures itself; Configured tells the router to leave it.</summary>
    public class HttpResponse
    {
        public HttpListenerResponse Inner { get; }
        public HttpRequest Request { get; }
        public bool Configured { get; private set; }
        public HttpStatusCode Status { get; private set; } = HttpStatusCode.OK;
        public string ContentType { get; private set; }
        public Stream Body { get; private set; }

        public HttpResponse(HttpListenerResponse inner, HttpRequest request) { Inner = inner; Request = request; }

        public void ConfigureResponse(HttpStatusCode status) { Configured = true; Status = status; }

        public void ConfigureResponseFile(string path, string contentType, HttpStatusCode status, int cacheSeconds)
        {
            ConfigureResponseStream(File.OpenRead(path), contentType ?? (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? "application/pdf" : "application/octet-stream"));
            Status = status;
            if (cacheSeconds > 0) SetHeader("Cache-Control", "max-age=" + cacheSeconds);
        }

        public void ConfigureResponseStream(Stream stream, string contentType)
        {
            Configured = true;
            Body = stream;
            ContentType = contentType;
        }

        public void ConfigureResponseString(string body, string contentType, HttpStatusCode status)
        {
            ConfigureResponseStream(new MemoryStream(Encoding.UTF8.GetBytes(body ?? "")), contentType);
            Status = status;
        }

        public void SetHeader(string name, string value) => Inner.Headers[name] = value;

        public void SetContentDisposition(string fileName) => SetHeader("Content-Disposition", "attachment; filename=\"" + fileName + "\"");
    }
}
