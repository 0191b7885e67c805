/*
 * Hosts a temporary copy of the web folder in an ASP.NET application domain, so tests can send it
 * requests or run code inside it. Start copies the folder, rewrites web.config, links the test
 * output as bin and creates the Site object in the new domain. Callers therefore hold a remoting
 * proxy, and every Send or Run executes inside the site. Send feeds a Request worker to
 * HttpRuntime and waits until it ends; the Response it fills is serializable and crosses back by
 * value. Browser stays on the test side, turning forms into posts and carrying cookies between
 * Sends.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;

namespace Security.Tests
{
    /// <summary>
    /// The site of web/ hosted by ASP.NET in its own application domain, as the web server hosts
    /// it: a copy of its pages and web.config (changed by the test where it needs other settings)
    /// with the tests' assemblies as its bin. Requests run through the whole pipeline.
    /// </summary>
    public class Site : MarshalByRefObject
    {
        private static Site _default;

        public static string Repository
        {
            get
            {
                // Walks up from the test output folder until a parent holds web/web.config; if
                // none does, dir becomes null and the loop throws.
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "web", "web.config")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>
        /// The site with the tests' settings (see Configure), shared by the tests that keep them.
        /// </summary>
        public static Site Default
        {
            // Started on first use and then reused, so a test that needs other settings must take
            // its own copy through Start or WithSettings.
            get { return _default ?? (_default = Start()); }
        }

        /// <summary>
        /// A new copy of the site whose web.config the edit changes after the tests' settings.
        /// </summary>
        public static Site Start(Action<XDocument> edit = null)
        {
            // Each site gets a new GUID folder under the temp path, so copies never share files
            // such as users.xml or the outbox.
            var root = Path.Combine(Path.GetTempPath(), "site-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(Repository, "web"), root);
            var config = XDocument.Load(Path.Combine(root, "web.config"));
            // Configure runs before the edit, so an edit can override the tests' settings.
            Configure(config);
            if (edit != null) edit(config);
            config.Save(Path.Combine(root, "web.config"));
            // bin becomes a symbolic link to the test output made with ln, so the site loads the
            // tests' assemblies without copying them. This needs an ln command on the machine.
            Process.Start("ln", "-s \"" + AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "\" \"" + Path.Combine(root, "bin") + "\"").WaitForExit();
            // The Site is created inside the new domain and returned as a proxy, so setting Root
            // here sets it on that remote instance.
            var site = (Site)ApplicationHost.CreateApplicationHost(typeof(Site), "/", root);
            site.Root = root;
            return site;
        }

        /// <summary>
        /// A new copy of the site with these appSettings (key, value, key, value ...) changed.
        /// </summary>
        public static Site WithSettings(params string[] settings)
        {
            return Start(config =>
            {
                var appSettings = config.Root.Element("appSettings");
                for (var i = 0; i < settings.Length; i += 2)
                {
                    // Any existing entry for the key is removed before the new one is added, so
                    // each key appears once and, for a key given twice, the later value wins.
                    // Settings must come in pairs, and web.config must have an appSettings
                    // element.
                    appSettings.Elements("add").Where(a => (string)a.Attribute("key") == settings[i]).Remove();
                    appSettings.Add(new XElement("add", new XAttribute("key", settings[i]), new XAttribute("value", settings[i + 1])));
                }
            });
        }

        public string Root { get; private set; }

        /// <summary>
        /// The tests' settings over the shipped ones: their signing certificate.
        /// </summary>
        private static void Configure(XDocument config)
        {
            // Single requires exactly one realm element in web.config.
            config.Descendants("realm").Single().SetAttributeValue("signingCert", Certificates.SigningSerial);
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            // bin and obj are skipped at every level; Start links bin afterwards.
            foreach (var dir in Directory.GetDirectories(from).Where(d => Path.GetFileName(d) != "bin" && Path.GetFileName(d) != "obj"))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        public override object InitializeLifetimeService()
        {
            // A null lease keeps the remoting proxy alive for the whole run instead of letting it
            // expire between calls.
            return null;
        }

        /// <summary>
        /// Runs one request through the site's pipeline.
        /// </summary>
        public Response Send(string method, string url, NameValueCollection headers, byte[] body)
        {
            var output = new StringWriter();
            var request = new Request(method, new Uri(url), headers, body, output);
            // ProcessRequest can finish on another thread, so Send waits up to 60 seconds for
            // EndOfRequest to set Done. On a timeout it returns whatever status, headers and body
            // were written so far.
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne(60000);
            return new Response { Status = request.Status, Headers = request.ResponseHeaders, Body = output.ToString() };
        }

        /// <summary>
        /// Runs a test body inside the site's application domain, in the context of a request for
        /// the url with a new session (the one of an earlier Run when the session is passed back).
        /// The body must not capture variables: it crosses into the site's domain. Headers replace
        /// the request's default ones.
        /// </summary>
        public T Run<T>(Func<T> body, string user = null, string url = "http://localhost/NorsaNo.aspx", string sessionId = null, NameValueCollection headers = null)
        {
            // The body reads what it works on from the domain's data, since it captures nothing.
            AppDomain.CurrentDomain.SetData("user", user);
            var output = new StringWriter();
            var uri = new Uri(url);
            // Without headers the request gets only a User-Agent of Tests; passed headers replace
            // that default entirely.
            var context = new HttpContext(new Request("GET", uri, headers ?? new NameValueCollection { { "User-Agent", "Tests" } }, null, output));
            // Sessions live in this domain's HttpRuntime.Cache under test-session-<id>, so a later
            // Run given the same id gets the same session. An id not found in the cache creates a
            // new session under that id.
            var session = sessionId == null ? null : (System.Web.SessionState.HttpSessionStateContainer)HttpRuntime.Cache["test-session-" + sessionId];
            if (session == null)
            {
                // A 20-minute, cookie-based, in-process session.
                session = new System.Web.SessionState.HttpSessionStateContainer(sessionId ?? Guid.NewGuid().ToString("N"), new System.Web.SessionState.SessionStateItemCollection(),
                    new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, System.Web.SessionState.SessionStateMode.InProc, false);
                HttpRuntime.Cache["test-session-" + session.SessionID] = session;
            }
            System.Web.SessionState.SessionStateUtility.AddHttpSessionStateToContext(context, session);
            HttpContext.Current = context;
            try
            {
                return body();
            }
            catch (Exception ex)
            {
                // Assertion failures are not serializable: their text crosses back instead.
                throw new Exception(ex.GetType().Name + ": " + ex.Message + System.Environment.NewLine + ex.StackTrace);
            }
            finally
            {
                // Cleared so that code running later on this thread sees no request context.
                HttpContext.Current = null;
            }
        }

        public void Run(Action body, string user = null)
        {
            // Uses the default url and a new session; returning 0 only satisfies Run<T>.
            Run(() => { body(); return 0; }, user);
        }

        private class Request : SimpleWorkerRequest
        {
            private readonly string _method;
            private readonly Uri _url;
            private readonly NameValueCollection _headers;
            private readonly byte[] _body;
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            /// <summary>
            /// Stays 200 unless the pipeline sends another status.
            /// </summary>
            public int Status = 200;
            public readonly List<KeyValuePair<string, string>> ResponseHeaders = new List<KeyValuePair<string, string>>();

            public Request(string method, Uri url, NameValueCollection headers, byte[] body, TextWriter output)
                : base(url.AbsolutePath.TrimStart('/'), url.Query.TrimStart('?'), output)
            {
                _method = method;
                _url = url;
                _headers = headers ?? new NameValueCollection();
                _body = body ?? new byte[0];
                if (_headers["Host"] == null)
                    _headers["Host"] = url.IsDefaultPort ? url.Host : url.Host + ":" + url.Port;
                if (_body.Length > 0 && _headers["Content-Length"] == null)
                    _headers["Content-Length"] = _body.Length.ToString();
            }

            public override string GetHttpVerbName() { return _method; }
            public override string GetServerName() { return _url.Host; }
            public override int GetLocalPort() { return _url.Port; }
            public override string GetProtocol() { return _url.Scheme; }
            public override bool IsSecure() { return _url.Scheme == "https"; }
            /// <summary>
            /// A test can set another client address through the X-Test-Remote-Address header.
            /// </summary>
            public override string GetRemoteAddress() { return _headers["X-Test-Remote-Address"] ?? "127.0.0.1"; }

            public override string GetKnownRequestHeader(int index)
            {
                return _headers[GetKnownRequestHeaderName(index)];
            }

            public override string GetUnknownRequestHeader(string name)
            {
                return _headers[name];
            }

            public override string[][] GetUnknownRequestHeaders()
            {
                // A negative index means the header is not a known one, so known headers stay out
                // of this list and are served by GetKnownRequestHeader.
                return _headers.AllKeys.Where(k => GetKnownRequestHeaderIndex(k) < 0)
                    .Select(k => new[] { k, _headers[k] }).ToArray();
            }

            public override byte[] GetPreloadedEntityBody() { return _body; }
            public override int GetPreloadedEntityBodyLength() { return _body.Length; }
            public override int GetTotalEntityBodyLength() { return _body.Length; }
            /// <summary>
            /// The whole body is preloaded, so nothing is left for ReadEntityBody to return.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

            public override void SendStatus(int statusCode, string statusDescription)
            {
                Status = statusCode;
            }

            public override void SendKnownResponseHeader(int index, string value)
            {
                ResponseHeaders.Add(new KeyValuePair<string, string>(GetKnownResponseHeaderName(index), value));
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
                ResponseHeaders.Add(new KeyValuePair<string, string>(name, value));
            }

            public override void EndOfRequest()
            {
                base.EndOfRequest();
                // Set after the base ends the request, and it releases the wait in Send.
                Done.Set();
            }
        }
    }

    [Serializable]
    public class Response
    {
        public int Status;
        public List<KeyValuePair<string, string>> Headers;
        public string Body;

        public string Header(string name)
        {
            // Header names compare case-insensitively; the first match is returned, or null when
            // none matches.
            return Headers.Where(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault();
        }
    }

    /// <summary>
    /// A browser for the hosted site: keeps its cookies between requests.
    /// </summary>
    public class Browser
    {
        private readonly Site _site;
        public readonly Dictionary<string, string> Cookies = new Dictionary<string, string>();

        public Browser(Site site = null)
        {
            _site = site ?? Site.Default;
        }

        public Response Get(string url, NameValueCollection headers = null)
        {
            return Send("GET", url, headers, null);
        }

        public Response Post(string url, NameValueCollection form, NameValueCollection headers = null)
        {
            headers = headers ?? new NameValueCollection();
            // Content-Type is always form encoding and replaces any value passed in; the fields
            // are encoded in the collection's key order.
            headers["Content-Type"] = "application/x-www-form-urlencoded";
            var body = string.Join("&", form.AllKeys.Select(k => HttpUtility.UrlEncode(k) + "=" + HttpUtility.UrlEncode(form[k])));
            return Send("POST", url, headers, Encoding.UTF8.GetBytes(body));
        }

        private Response Send(string method, string url, NameValueCollection headers, byte[] body)
        {
            headers = headers ?? new NameValueCollection();
            if (Cookies.Count > 0)
                headers["Cookie"] = string.Join("; ", Cookies.Select(c => c.Key + "=" + c.Value));
            var response = _site.Send(method, url, headers, body);
            foreach (var cookie in response.Headers.Where(h => h.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)))
            {
                // Only the name=value part before the first ';' is kept, so attributes such as
                // path are ignored. A header without '=' makes Substring throw.
                var pair = cookie.Value.Split(';')[0];
                var name = pair.Substring(0, pair.IndexOf('='));
                var value = pair.Substring(pair.IndexOf('=') + 1);
                // An empty value, or a header whose text contains 1999, removes the cookie; any
                // other value adds or overwrites it.
                if (value.Length == 0 || cookie.Value.Contains("1999"))
                    Cookies.Remove(name);
                else
                    Cookies[name] = value;
            }
            return response;
        }
    }
}
