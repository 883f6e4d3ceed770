// Example: the part of SharePoint's web server (IIS) that the Lens needs, and no more.
//   mono LensHost.exe <site folder> <port>
// It fills the site folder (bin/ with the Lens and its libraries; a web.config in which the
// library's ClassicWebApplication registers the Lens, as the product's installer does on IIS),
// hosts ASP.NET there (System.Web.Hosting.ApplicationHost), signs users in from HTTP Basic
// credentials (IIS's Windows sign-in), maps every SharePoint page, document, PUT and DELETE to a
// handler that does nothing, and serves HTTP on 127.0.0.1. The farm is the SharePoint
// stand-in's farm file named by SP_FARM_FILE; the port is the one of its web application's URL.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using DalroFen.Utils.CPServer;

namespace LensHost
{
    public static class Program
    {
        private const string WebConfig =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <system.web>
    <compilation debug=""false"">
      <assemblies />
    </compilation>
    <customErrors mode=""Off"" />
    <authentication mode=""None"" />
    <httpRuntime requestValidationMode=""2.0"" />
    <httpModules>
      <add name=""Logon"" type=""LensHost.Logon, LensHost"" />
    </httpModules>
    <httpHandlers>
      <clear />
      <add verb=""*"" path=""*"" type=""LensHost.DoNothing, LensHost"" />
    </httpHandlers>
  </system.web>
</configuration>
";

        public static void Main(string[] args)
        {
            string site = Path.GetFullPath(args[0]);
            int port = int.Parse(args[1]);
            string bin = Path.Combine(site, "bin");
            Directory.CreateDirectory(bin);
            foreach (string file in new[] { "LensHost.exe", "EvraZo.dll", "DalroFen.Utils.dll", "Microsoft.SharePoint.dll", "Microsoft.IdentityModel.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(bin, file), true);
            }
            File.WriteAllText(Path.Combine(site, "web.config"), WebConfig);
            new ClassicWebApplication { FolderPath = site }.InstallLens();

            var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", site);
            host.Listen(port);
            Console.WriteLine("Serving " + site + " on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>Lives in the ASP.NET application's domain and hands it each request.</summary>
    public class Host : MarshalByRefObject
    {
        public void Listen(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    // A thread of its own for each request: Response.End aborts the thread it runs on.
                    var request = new ListenerWorkerRequest(listener.GetContext());
                    new Thread(() => HttpRuntime.ProcessRequest(request)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>One HTTP request as ASP.NET asks for it; the answer is sent whole at the end.</summary>
    public class ListenerWorkerRequest : HttpWorkerRequest
    {
        private static readonly Regex Script = new Regex(@"^.*?\.(aspx|asmx|ashx|svc|dll)(?=/)", RegexOptions.IgnoreCase);
        private readonly HttpListenerContext _context;
        private readonly byte[] _body;
        private readonly MemoryStream _output = new MemoryStream();
        private bool _ended;

        public ListenerWorkerRequest(HttpListenerContext context)
        {
            _context = context;
            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            _body = body.ToArray();
        }

        public override string GetUriPath() { return Uri.UnescapeDataString(_context.Request.Url.AbsolutePath); }
        public override string GetQueryString() { return _context.Request.Url.Query.TrimStart('?'); }
        public override string GetRawUrl() { return _context.Request.RawUrl; }
        public override string GetHttpVerbName() { return _context.Request.HttpMethod; }
        // The answer is sent whole with its length, so ASP.NET is told HTTP/1.0 and does not chunk it.
        public override string GetHttpVersion() { return "HTTP/1.0"; }
        public override string GetRemoteAddress() { return _context.Request.RemoteEndPoint.Address.ToString(); }
        public override int GetRemotePort() { return _context.Request.RemoteEndPoint.Port; }
        public override string GetLocalAddress() { return _context.Request.LocalEndPoint.Address.ToString(); }
        public override int GetLocalPort() { return _context.Request.LocalEndPoint.Port; }
        public override string GetServerName() { return _context.Request.Url.Host; }
        public override string GetAppPath() { return HttpRuntime.AppDomainAppVirtualPath; }
        public override string GetAppPathTranslated() { return HttpRuntime.AppDomainAppPath; }
        // As IIS does, the file path ends at the script (.aspx, .asmx, .ashx, .svc, .dll); the rest is path info.
        public override string GetFilePath() { Match script = Script.Match(GetUriPath()); return script.Success ? script.Value : GetUriPath(); }
        public override string GetFilePathTranslated() { return MapPath(GetFilePath()); }
        public override string GetPathInfo() { return GetUriPath().Substring(GetFilePath().Length); }
        public override string MapPath(string virtualPath) { return Path.Combine(HttpRuntime.AppDomainAppPath, virtualPath.TrimStart('/')); }

        public override string GetKnownRequestHeader(int index)
        {
            return _context.Request.Headers[GetKnownRequestHeaderName(index)];
        }

        public override string GetUnknownRequestHeader(string name)
        {
            return _context.Request.Headers[name];
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            return _context.Request.Headers.AllKeys.Where(k => GetKnownRequestHeaderIndex(k) < 0)
                                                   .Select(k => new[] { k, _context.Request.Headers[k] }).ToArray();
        }

        public override string GetServerVariable(string name)
        {
            switch (name)
            {
                case "AUTH_TYPE": return HttpContext.Current != null && HttpContext.Current.User != null ? HttpContext.Current.User.Identity.AuthenticationType : "";
                case "LOGON_USER":
                case "AUTH_USER":
                case "REMOTE_USER": return HttpContext.Current != null && HttpContext.Current.User != null ? HttpContext.Current.User.Identity.Name : "";
                case "HTTPS": return "off";
                default: return null;
            }
        }

        public override byte[] GetPreloadedEntityBody() { return _body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int GetTotalEntityBodyLength() { return _body.Length; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            _context.Response.StatusCode = statusCode;
            _context.Response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            switch (name.ToLowerInvariant())
            {
                case "content-length":
                case "transfer-encoding":
                case "connection":
                case "keep-alive":
                    return; // the listener writes these for the whole answer
                case "content-type":
                    _context.Response.ContentType = value;
                    return;
                default:
                    _context.Response.AppendHeader(name, value);
                    return;
            }
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            _output.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
            {
                file.Seek(offset, SeekOrigin.Begin);
                var data = new byte[length < 0 ? file.Length - offset : length];
                int read = file.Read(data, 0, data.Length);
                _output.Write(data, 0, read);
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            throw new NotSupportedException();
        }

        public override void FlushResponse(bool finalFlush)
        {
        }

        public override void EndOfRequest()
        {
            if (_ended)
            {
                return;
            }
            _ended = true;
            try
            {
                _context.Response.ContentLength64 = _output.Length;
                _output.WriteTo(_context.Response.OutputStream);
                _context.Response.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
        }
    }

    /// <summary>IIS's sign-in: the user named by HTTP Basic credentials, anonymous without them.</summary>
    public class Logon : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) =>
            {
                HttpContext context = ((HttpApplication)sender).Context;
                string authorization = context.Request.Headers["Authorization"] ?? "";
                string user = authorization.StartsWith("Basic ")
                    ? Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':')[0]
                    : "";
                context.User = new GenericPrincipal(new GenericIdentity(user, user.Length > 0 ? "Basic" : ""), new string[0]);
            };
        }

        public void Dispose()
        {
        }
    }

    /// <summary>SharePoint's pages, documents and services: reads the request and answers nothing.</summary>
    public class DoNothing : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            context.Request.InputStream.CopyTo(Stream.Null);
        }
    }
}
