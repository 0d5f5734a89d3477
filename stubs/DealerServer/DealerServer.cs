// Stand-in for the sign-in and dealer server that Lanralin.Web's IISPermsHelper and
// LanralinDealerHelper talk to, which can't be had here. It answers on 127.0.0.1 only.
//   DealerServer.exe PORT MODE FOLDER
// MODE is dealer (ext/version, ext/login, ext/renewtoken), iis (an ASP.NET-style login form and
// XML token answers) or js (a plain login form and JSON token answers). FOLDER holds users.txt
// ("user password" a line) and Downloads/, served in every mode with IIS-style listings.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;

namespace DealerServer
{
    public class DealerServer
    {
        const string SessionCookie = "ASP.NET_SessionId";

        readonly HttpListener m_Listener = new HttpListener();
        readonly string m_Url, m_Mode, m_Folder;
        readonly Dictionary<string, string> m_Sessions = new Dictionary<string, string>(); // id -> user
        readonly HashSet<string> m_Tokens = new HashSet<string>();

        public DealerServer(int port, string mode, string folder)
        {
            m_Url = string.Format("http://127.0.0.1:{0}/", port);
            m_Mode = mode;
            m_Folder = folder;
            m_Listener.Prefixes.Add(m_Url);
        }

        public static void Main(string[] args)
        {
            var server = new DealerServer(int.Parse(args[0]), args[1], args[2]);
            server.Start();
            Console.WriteLine("{0} server on {1}, folder {2}; Ctrl+C stops it", args[1], server.m_Url, args[2]);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start()
        {
            m_Listener.Start();
            m_Listener.BeginGetContext(OnContext, null);
        }

        public void Stop()
        {
            m_Listener.Close();
        }

        void OnContext(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = m_Listener.EndGetContext(ar);
                m_Listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return; // stopped
            }
            try
            {
                lock (m_Tokens)
                    Handle(ctx.Request, ctx.Response);
            }
            catch (Exception ex)
            {
                Send(ctx.Response, ex.Message, "text/plain", 500);
            }
        }

        void Handle(HttpListenerRequest req, HttpListenerResponse resp)
        {
            string path = req.Url.AbsolutePath;
            NameValueCollection form = req.HttpMethod == "POST"
                ? HttpUtility.ParseQueryString(new StreamReader(req.InputStream).ReadToEnd())
                : req.QueryString;
            Cookie cookie = req.Cookies[SessionCookie];
            string user;
            if (cookie == null || !m_Sessions.TryGetValue(cookie.Value, out user))
                user = null;

            if (path.StartsWith("/Downloads", StringComparison.OrdinalIgnoreCase))
                SendDownload(resp, path);
            else if (m_Mode == "dealer" && path.StartsWith("/ext/"))
                Dealer(resp, path.Substring(5), form);
            else if (m_Mode != "dealer" && path == "/" && req.HttpMethod == "GET")
                Send(resp, LoginPage(null), "text/html");
            else if ((m_Mode == "iis" && path == "/" || m_Mode == "js" && path == "/auth/loginext") && req.HttpMethod == "POST")
                Login(resp, form);
            else if (m_Mode != "dealer" && path == "/Lanralin/CorePerms.svc/GetToken")
                Send(resp, m_Mode == "iis" ? TokenXml(user) : TokenJs(user), m_Mode == "iis" ? "text/xml" : "text/plain");
            else if (m_Mode != "dealer" && path == "/Lanralin/CorePerms.svc/RenewToken")
            {
                string token = user != null ? Renew(form["oldToken"]) : null;
                token = token ?? "!error!not renewed";
                Send(resp, m_Mode == "iis" ? "<string>" + token + "</string>" : token, "text/plain");
            }
            else
                Send(resp, "not found", "text/plain", 404);
        }

        // dealer mode: JSON answers
        void Dealer(HttpListenerResponse resp, string topic, NameValueCollection form)
        {
            object answer;
            if (topic == "version")
                answer = new { version = "1.0" };
            else if (topic == "login" && CheckUser(form["username"], form["password"]))
                answer = new { token = NewToken(), expire = DateTime.Now.AddHours(1).ToString("s"), services = Services(true) };
            else if (topic == "login")
                answer = new { error = "unknown user or wrong password" };
            else if (topic == "renewtoken")
            {
                string token = Renew(form["oldToken"]);
                answer = token != null ? (object)new { token = token, expire = DateTime.Now.AddHours(1).ToString("s") } : new { error = "unknown token" };
            }
            else
            {
                Send(resp, "not found", "text/plain", 404);
                return;
            }
            Send(resp, JsonConvert.SerializeObject(answer), "application/json");
        }

        Dictionary<string, object> Services(bool withIds)
        {
            var services = new Dictionary<string, object>();
            foreach (string name in new[] { "core", "toren" })
            {
                string url = m_Url + name + "/";
                services[name] = withIds ? (object)new { id = name + "1", url = url } : url;
            }
            return services;
        }

        // iis and js modes: a login form, a session cookie, then token calls
        string LoginPage(string error)
        {
            var sb = new StringBuilder("<html><body><form method=\"post\">");
            if (m_Mode == "iis")
            {
                sb.Append("<input type=\"hidden\" name=\"__VIEWSTATE\" id=\"__VIEWSTATE\" value=\"dDwtMTA4MzE0MjEwNTs7Pg==\" />");
                sb.Append("<input type=\"hidden\" name=\"__EVENTVALIDATION\" id=\"__EVENTVALIDATION\" value=\"/wEWBALs+z8=\" />");
                if (error != null)
                    sb.AppendFormat("<div class=\"validation-summary-errors\">{0}</div>", error);
            }
            else if (error != null)
                sb.AppendFormat("<div class=\"flash error\">{0}</div>", error);
            sb.Append("<input name=\"username\" /><input name=\"password\" type=\"password\" /></form></body></html>");
            return sb.ToString();
        }

        void Login(HttpListenerResponse resp, NameValueCollection form)
        {
            const string prefix = "ctl00$MainContent$LoginUser$";
            bool iis = m_Mode == "iis";
            string user = form[iis ? prefix + "UserName" : "username"];
            // Only the presence of __VIEWSTATE is checked and __EVENTVALIDATION is ignored.
            // ASP.NET WebForms validates both against the page by default and rejects tampered
            // values.
            if ((iis && form["__VIEWSTATE"] == null) || !CheckUser(user, form[iis ? prefix + "Password" : "password"]))
            {
                Send(resp, LoginPage("Wrong user name or password"), "text/html");
                return;
            }
            string session = Guid.NewGuid().ToString("N");
            m_Sessions[session] = user;
            resp.AddHeader("Set-Cookie", SessionCookie + "=" + session + "; path=/");
            Send(resp, "<html><body>Welcome " + HttpUtility.HtmlEncode(user) + "</body></html>", "text/html");
        }

        string TokenXml(string user)
        {
            var sb = new StringBuilder("<TokenResponse><Token>");
            sb.Append(user == null ? "!error!not logged in" : NewToken()).Append("</Token>");
            if (user != null)
                foreach (var service in Services(false))
                    sb.AppendFormat("<{0}>{1}</{0}>", service.Key == "core" ? "CoreUrl" : "TorenUrl", service.Value);
            return sb.Append("</TokenResponse>").ToString();
        }

        string TokenJs(string user)
        {
            if (user == null)
                return "!error!not logged in";
            var services = Services(false);
            return JsonConvert.SerializeObject(new { Token = NewToken(), Services = services, CoreID = services["core"], TorenID = services["toren"] });
        }

        bool CheckUser(string user, string password)
        {
            string file = Path.Combine(m_Folder, "users.txt");
            foreach (string line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                if (parts.Length == 2 && parts[0] == user && parts[1] == password)
                    return true;
            }
            return false;
        }

        string NewToken()
        {
            string token = Guid.NewGuid().ToString("N");
            m_Tokens.Add(token);
            return token;
        }

        // a new token for one that this server issued, else null
        string Renew(string oldToken)
        {
            if (oldToken == null || !m_Tokens.Remove(oldToken))
                return null;
            return NewToken();
        }

        // Downloads/ and Downloads/<user>/: IIS-style listings and the files themselves
        void SendDownload(HttpListenerResponse resp, string path)
        {
            string rel = Uri.UnescapeDataString(path).Trim('/').Replace('/', Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(m_Folder, rel));
            if (!full.StartsWith(Path.GetFullPath(m_Folder)) || rel.Contains(".."))
                Send(resp, "not found", "text/plain", 404);
            else if (File.Exists(full))
                Send(resp, File.ReadAllBytes(full), "application/octet-stream", 200);
            else if (Directory.Exists(full))
            {
                var sb = new StringBuilder("<html><body><pre><A HREF=\"/\">[To Parent Directory]</A><br><br>");
                foreach (string file in Directory.GetFiles(full))
                {
                    var info = new FileInfo(file);
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0:M/d/yyyy h:mm tt} {1,12} <A HREF=\"/{2}/{3}\">{3}</A><br>",
                        info.LastWriteTime, info.Length, rel.Replace(Path.DirectorySeparatorChar, '/'), info.Name);
                }
                Send(resp, sb.Append("</pre></body></html>").ToString(), "text/html");
            }
            else
                Send(resp, "not found", "text/plain", 404);
        }

        static void Send(HttpListenerResponse resp, string text, string type, int status = 200)
        {
            Send(resp, Encoding.UTF8.GetBytes(text), type + "; charset=utf-8", status);
        }

        static void Send(HttpListenerResponse resp, byte[] body, string type, int status)
        {
            resp.StatusCode = status;
            resp.ContentType = type;
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body, 0, body.Length);
            resp.Close();
        }
    }
}
