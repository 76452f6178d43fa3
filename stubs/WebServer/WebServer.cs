// Stand-in for xsp4 (Debian's mono-xsp4 crashes at start on Mono 6.8): serves one ASP.NET
// application from a folder on 127.0.0.1. AppHost runs inside the application's AppDomain
// (its assembly must be in the folder's bin/), the tests use it in-process without a port.
// Usage: mono WebServer.exe <site folder> <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace AETaskRollupHost
{
    /// <summary>
    /// Serializable so a HostResponse built inside the application's AppDomain can be copied back
    /// to the caller's domain.
    /// </summary>
    [Serializable]
    public class HostResponse
    {
        public int Status;
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public byte[] Body;

        public string Header(string name)
        {
            foreach (KeyValuePair<string, string> h in Headers)
                if (string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)) return h.Value;
            return null;
        }

        public string Text { get { return Encoding.UTF8.GetString(Body); } }
    }

    public class AppHost : MarshalByRefObject
    {
        public static AppHost Create(string siteFolder)
        {
            return (AppHost)ApplicationHost.CreateApplicationHost(typeof(AppHost), "/", Path.GetFullPath(siteFolder));
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Runs one request on a thread of this AppDomain (Response.End and postbacks need that).
        /// headers holds name, value, name, value...
        /// </summary>
        public HostResponse Process(string verb, string pathAndQuery, string[] headers, byte[] body)
        {
            // as IIS, never serve the application's bin and App_Data folders
            if (Regex.IsMatch(pathAndQuery, "^/(bin|App_Data)(/|$)", RegexOptions.IgnoreCase))
                return new HostResponse { Status = 404, Body = new byte[0] };
            WorkerRequest request = new WorkerRequest(verb, pathAndQuery, headers, body);
            ThreadPool.QueueUserWorkItem(delegate { HttpRuntime.ProcessRequest(request); });
            request.Done.WaitOne();
            return request.Response;
        }
    }

    class WorkerRequest : SimpleWorkerRequest
    {
        readonly string verb;
        readonly string[] headers;
        readonly byte[] body;
        readonly MemoryStream output = new MemoryStream();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public readonly HostResponse Response = new HostResponse { Status = 200 };

        readonly string page;

        public WorkerRequest(string verb, string pathAndQuery, string[] headers, byte[] body)
            : base(Page(pathAndQuery), Query(pathAndQuery), TextWriter.Null)
        {
            page = Page(pathAndQuery);
            this.verb = verb;
            this.headers = headers;
            this.body = body ?? new byte[0];
        }

        /// <summary>The page relative to the application; a folder gets its Default.aspx.</summary>
        static string Page(string pathAndQuery)
        {
            string path = Uri.UnescapeDataString(pathAndQuery.Split('?')[0]).TrimStart('/');
            return path.Length == 0 || path.EndsWith("/") ? path + "Default.aspx" : path;
        }

        static string Query(string pathAndQuery)
        {
            int q = pathAndQuery.IndexOf('?');
            return q < 0 ? "" : pathAndQuery.Substring(q + 1);
        }

        public override string GetHttpVerbName() { return verb; }

        // The whole path names the file: there is no path info after a folder name.
        public override string GetUriPath() { return "/" + page; }
        public override string GetFilePath() { return "/" + page; }
        public override string GetPathInfo() { return ""; }
        public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, page); }

        public override string GetKnownRequestHeader(int index)
        {
            return GetUnknownRequestHeader(GetKnownRequestHeaderName(index));
        }

        public override string GetUnknownRequestHeader(string name)
        {
            for (int i = 0; i < headers.Length; i += 2)
                if (string.Equals(headers[i], name, StringComparison.OrdinalIgnoreCase)) return headers[i + 1];
            if (name == "Content-Length" && body.Length > 0) return body.Length.ToString();
            return null;
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            List<string[]> list = new List<string[]>();
            for (int i = 0; i < headers.Length; i += 2)
                if (GetKnownRequestHeaderIndex(headers[i]) < 0) list.Add(new[] { headers[i], headers[i + 1] });
            return list.ToArray();
        }

        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }
        public override string GetServerName() { return "127.0.0.1"; }

        /// <summary>
        /// The port is read from the Host header, and is 80 when that header has no colon, where a
        /// real host reports the port it actually listens on.
        /// </summary>
        public override int GetLocalPort()
        {
            string host = GetUnknownRequestHeader("Host") ?? "";
            int colon = host.LastIndexOf(':');
            return colon < 0 ? 80 : int.Parse(host.Substring(colon + 1));
        }
        public override string GetRemoteAddress() { return "127.0.0.1"; }

        /// <summary>
        /// The description is dropped, so HttpListener sends its standard reason phrase for the
        /// code rather than the one ASP.NET set.
        /// </summary>
        public override void SendStatus(int statusCode, string statusDescription) { Response.Status = statusCode; }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            Response.Headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public override void SendResponseFromMemory(byte[] data, int length) { output.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream f = File.OpenRead(filename))
            {
                if (length < 0) length = f.Length - offset;
                f.Seek(offset, SeekOrigin.Begin);
                byte[] buffer = new byte[length];
                int read = f.Read(buffer, 0, buffer.Length);
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Empty here, so nothing reaches the client while the page runs: the output stays in
        /// memory until EndOfRequest and is then sent whole with its length, where a real host
        /// sends flushed output as it comes.
        /// </summary>
        public override void FlushResponse(bool finalFlush) { }

        public override void EndOfRequest()
        {
            Response.Body = output.ToArray();
            Done.Set();
        }
    }

    static class Program
    {
        static string folder;
        static AppHost host;

        static void Main(string[] args)
        {
            folder = args.Length > 0 ? args[0] : ".";
            string port = args.Length > 1 ? args[1] : "8080";
            host = AppHost.Create(folder);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving " + Path.GetFullPath(folder) + " on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Serve(context); });
            }
        }

        /// <summary>ASP.NET unloads the application when its files change; it then starts anew.</summary>
        static HostResponse Process(string verb, string url, string[] headers, byte[] body)
        {
            AppHost current = host;
            try
            {
                return current.Process(verb, url, headers, body);
            }
            catch (AppDomainUnloadedException)
            {
                lock (folder)
                    if (host == current) host = AppHost.Create(folder);
                return host.Process(verb, url, headers, body);
            }
        }

        static void Serve(HttpListenerContext context)
        {
            try
            {
                List<string> headers = new List<string>();
                foreach (string name in context.Request.Headers)
                {
                    headers.Add(name);
                    headers.Add(context.Request.Headers[name]);
                }
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                HostResponse response = Process(context.Request.HttpMethod, context.Request.RawUrl, headers.ToArray(), body.ToArray());
                context.Response.StatusCode = response.Status;
                foreach (KeyValuePair<string, string> h in response.Headers)
                {
                    if (h.Key == "Content-Length" || h.Key == "Transfer-Encoding") continue;
                    if (h.Key == "Content-Type") context.Response.ContentType = h.Value;
                    else context.Response.AddHeader(h.Key, h.Value);
                }
                context.Response.ContentLength64 = response.Body.Length;
                context.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }
    }
}
