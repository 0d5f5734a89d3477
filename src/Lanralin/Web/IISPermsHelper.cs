/*
 * Logs in to a web server over HTTP and then requests or renews access tokens with the same cookie
 * session. Login first reads the login page, and the presence of "__VIEWSTATE" sets m_IIS,
 * choosing between a form post carrying the page's view-state fields and a plain username/password
 * post to LoginJsUrl. m_IIS and the cookie container are shared with GetToken and RenewToken,
 * which parse XML when m_IIS is set and otherwise plain text or JSON, so Login has to run before
 * them. Failures are reported through ConnectionError strings shaped "!iiserr!<stage>!<detail>",
 * and the token calls also return "!error!" plus the exception message.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Net;
using System.Web;
using System.Text.RegularExpressions;

using System.Runtime.Serialization.Json;

namespace Lanralin.Web
{
    public class IISPermsHelper
    {
        /// <summary>
        /// True when the login page looked like an ASP.NET form; it selects the request and
        /// response formats in every later call.
        /// </summary>
        public bool m_IIS;
        /// <summary>
        /// Replaced at the start of each Login, so the token calls carry only cookies from the
        /// latest login.
        /// </summary>
        private CookieContainer m_Cookies = new CookieContainer();

        // Login parameters
        public WebProxyMode ProxyMode = WebProxyMode.DefaultCredentials;
        
        public string LoginUrl = "";
        public string LoginJsUrl = "auth/loginext";
        /// <summary>
        /// Form field names, already percent-encoded, are inserted into the post body as they
        /// stand; LoginButtonValue is likewise already encoded and is not encoded again.
        /// </summary>
        public string UserNameVariable = "ctl00%24MainContent%24LoginUser%24UserName";
        public string PasswordVariable = "ctl00%24MainContent%24LoginUser%24Password";
        public string LoginButtonVariable = "ctl00%24MainContent%24LoginUser%24ButtonLogin";
        public string LoginButtonValue = "%D7%94%D7%AA%D7%97%D7%91%D7%A8";
        public string ConnectionError = "";

        /// <summary>
        /// Selects the proxy mode case-insensitively from "none", "default" or "network"; null or
        /// any other text keeps DefaultCredentials.
        /// </summary>
        public IISPermsHelper(string proxy)
        {
            if (proxy == null)
                return;
            if (Regex.IsMatch(proxy, "^none$", RegexOptions.IgnoreCase))
                ProxyMode = WebProxyMode.None;
            else if (Regex.IsMatch(proxy, "^default$", RegexOptions.IgnoreCase))
                ProxyMode = WebProxyMode.Default;
            else if (Regex.IsMatch(proxy, "^network$", RegexOptions.IgnoreCase))
                ProxyMode = WebProxyMode.DefaultNetworkCredentials;
        }

        /// <summary>
        /// None removes the proxy from the request, and the two credential modes set the proxy's
        /// credentials when a proxy exists; Default leaves the request's proxy as the system
        /// provides it.
        /// </summary>
        private void SetReqProxy(HttpWebRequest webRequest)
        {
            if (ProxyMode == WebProxyMode.None)
            {
                webRequest.Proxy = null;
                return;
            }

            if (ProxyMode == WebProxyMode.DefaultCredentials )
            {
                if (webRequest.Proxy != null)
                    webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
            }
            if (ProxyMode == WebProxyMode.DefaultNetworkCredentials)
            {
                if (webRequest.Proxy != null)
                    webRequest.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
        }

        /// <summary>
        /// Returns true only when the post is answered with 200 or 302, no error message is found
        /// in the reply, and the reply page contains the user name. Every failure, including
        /// exceptions, returns false and sets ConnectionError.
        /// </summary>
        public bool Login(string url, string user, string password, string software)
        {
            Logger.WriteInfo("IIS login to {0} user={1} software={2} proxymode={3}", url, user != null ? user : "null", software!= null ? software: "null", ProxyMode);

            try
            {
                ConnectionError = "";
                m_Cookies = new CookieContainer();

                if (url == null)
                    throw new Exception("url is null");
                // LoginUrl is empty by default, so the first request goes to the site root with a
                // trailing slash.
                if (!url.EndsWith("/"))
                    url += "/" ;
                url += LoginUrl;

                HttpWebRequest httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                httpWebRequest.CookieContainer = m_Cookies;

                // Diagnostics only: logs the proxy address and credentials before and after
                // SetReqProxy, writing the password length rather than the password.
                if (httpWebRequest.Proxy == null)
                    Logger.WriteVerbose("Login(): HttpWebRequest.Proxy is null");
                else
                {
                    var uri = new Uri(url);
                    var webProxyUri = httpWebRequest.Proxy.GetProxy(uri);
                    var credentials = httpWebRequest.Proxy.Credentials;
                    NetworkCredential networkCredentials = null;
                    if (credentials != null)
                        networkCredentials = credentials.GetCredential(uri, "Basic");
                    if (networkCredentials != null)
                        Logger.WriteVerbose("HttpWebRequest Proxy={0} Credentials={1}:{2}:{3}", webProxyUri, networkCredentials, networkCredentials.UserName, networkCredentials.SecurePassword != null ? networkCredentials.SecurePassword.Length : -1);
                    else
                        Logger.WriteVerbose("HttpWebRequest Proxy={0} Credentials={1}", webProxyUri, credentials != null ? credentials.ToString() : "null");
                }
                SetReqProxy(httpWebRequest);

                if (httpWebRequest.Proxy == null)
                    Logger.WriteVerbose("HttpWebRequest after setting proxy is null");
                else if (httpWebRequest.Proxy.Credentials != null)
                {
                    NetworkCredential networkCredentials = httpWebRequest.Proxy.Credentials.GetCredential(new Uri(url), "Basic");
                    if (networkCredentials != null)
                        Logger.WriteVerbose("HttpWebRequest after setting proxy: credentials={0}:{1}:{2}", networkCredentials, networkCredentials.UserName, networkCredentials.SecurePassword != null?  networkCredentials.SecurePassword.Length: -1);
                    else
                        Logger.WriteVerbose("HttpWebRequest after setting proxy: credentials={0}", httpWebRequest.Proxy.Credentials);
                }

                httpWebRequest.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)";
                StreamReader sr = new StreamReader(httpWebRequest.GetResponse().GetResponseStream());
                string loginHtmlCode = sr.ReadToEnd();
                sr.Close();

                // A "__VIEWSTATE" marker anywhere in the page selects the ASP.NET form path for
                // this login and for later token calls.
                m_IIS = loginHtmlCode.Contains("__VIEWSTATE");

                string VIEWSTATE = null;
                string EVENTVALIDATION = null;
                if (m_IIS)
                {
                    VIEWSTATE = ExtractViewState(loginHtmlCode);
                    EVENTVALIDATION = ExtractEventValidation(loginHtmlCode);
                }
                else
                {
                    url += LoginJsUrl;
                }
                // Prepare the Data 
                string sendingData;
                if (m_IIS)
                {
                    // Posts back the page's view-state and event-validation values with the user
                    // name, password and button field, as a browser submit of the form would.
                    sendingData =
                        string.Format("__EVENTTARGET=&__EVENTARGUMENT=&__VIEWSTATE={0}&__EVENTVALIDATION={1}&{2}={3}&{4}={5}&{6}={7}",
                        VIEWSTATE, EVENTVALIDATION, UserNameVariable, HttpUtility.UrlEncode(user), PasswordVariable, HttpUtility.UrlEncode(password), LoginButtonVariable, LoginButtonValue);
                }
                else
                {
                    sendingData =
                        string.Format("username={0}&password={1}&program={2}&login=login",
                        HttpUtility.UrlEncode(user), HttpUtility.UrlEncode(password), HttpUtility.UrlEncode(software.ToLower()));
                }

                httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                httpWebRequest.KeepAlive = true;
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                httpWebRequest.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)";
                httpWebRequest.CookieContainer = m_Cookies;
                // Redirects are not followed, so a 302 from a successful login counts as success
                // and its cookies stay in m_Cookies.
                httpWebRequest.AllowAutoRedirect = false;
                SetReqProxy(httpWebRequest);

                StreamWriter swr = new StreamWriter(httpWebRequest.GetRequestStream());
                swr.Write(sendingData);
                swr.Close();

                HttpWebResponse webResponse = httpWebRequest.GetResponse() as HttpWebResponse;
                if (webResponse == null || (webResponse.StatusCode != HttpStatusCode.Redirect && webResponse.StatusCode != HttpStatusCode.OK))
                {
                    ConnectionError = "!iiserr!login!http response";
                    Logger.WriteError("Failed to login to {0}. Http error = {1} {2}", url, webResponse.StatusCode, webResponse.StatusDescription);
                    webResponse.Close();
                    return false;
                }

                sr = new StreamReader(httpWebRequest.GetResponse().GetResponseStream());
                loginHtmlCode = sr.ReadToEnd();
                webResponse.Close();

                string err;
                // An error message found in the reply page fails the login and becomes part of
                // ConnectionError.
                if (!VerifyLogin(loginHtmlCode, out err))
                {
                    ConnectionError = "!iiserr!login!"+err;
                    Logger.WriteError("Failed to login to {0}. error = {1}", url, err);

                    return false;
                }
                return loginHtmlCode.Contains(user);
            }
            catch (WebException wex)
            {
                ConnectionError = "!iiserr!login!" + wex.Message;
                Logger.WriteException(wex, "web exception in login to IIS");
                return false;
            }
            catch (Exception ex)
            {
                ConnectionError = "!iiserr!login!exception in login to IIS";
                Logger.WriteException(ex, "exception in login to IIS");
                return false;
            }
        }

        /// <summary>
        /// No match counts as success, and so does a match whose text trims to empty. For non-form
        /// sites, &lt;div class="flash error"&gt;Bad password&lt;/div&gt; yields err = "Bad
        /// password" and false; form sites use the validation-summary-errors block instead.
        /// </summary>
        private bool VerifyLogin(string s, out string err)
        {
            err = "";
            string pattern = "<div class=\"flash[^>]+>([^<]*)</div>";
            if (m_IIS)
            {
                pattern = "class=\"validation-summary-errors\">\\s*(([^\\s<][^<]*))</";
            }
            Match m = Regex.Match(s, pattern, RegexOptions.Multiline);
            if (!m.Success)
                return true;
            err = m.Groups[1].Value.Trim();
            return  string.IsNullOrEmpty( err);
        }

        /// <summary>
        /// connect to url and get token value
        /// </summary>
        public string GetToken(string url, string program, string machine, string oldToken, string requestedCore, ref Dictionary<string, string> info)
        {
            // This check sits outside the try below, so a null url reaches the caller as an
            // exception rather than as an "!error!" string.
            if (url == null)
                throw new Exception("url is null");
            if (!url.EndsWith("/"))
                url += "/" ;
            // oldToken may be null and is then sent as an empty value.
            url += string.Format("Lanralin/CorePerms.svc/GetToken?program={0}&machineName={1}&oldToken={2}", HttpUtility.UrlEncode(program), HttpUtility.UrlEncode(machine), oldToken  == null ? "" : HttpUtility.UrlEncode(oldToken));
            if (!string.IsNullOrEmpty(requestedCore))
                url += string.Format("&requestedCoreID={0}", HttpUtility.UrlEncode(requestedCore));

            // Existing info keys are sent as the services list joined with ';' without
            // URL-encoding, e.g. keys a and b give "&services=a;b".
            if (info.Count > 0)
            {
                string services = "";
                foreach (string service in info.Keys)
                {
                    if (services != "")
                        services += ';';
                    services += service;
                }
                url += "&services=" + services;
            }

            try
            {
                HttpWebRequest httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                httpWebRequest.CookieContainer = m_Cookies;
                SetReqProxy(httpWebRequest);

                StreamReader sr = new StreamReader(httpWebRequest.GetResponse().GetResponseStream());
                string response = sr.ReadToEnd();
                sr.Close();

                // Form-site reply: an XML document whose Token child holds the token, while every
                // other child element is copied into info under its own name.
                if(m_IIS)
                {
                    XmlDocument xmld = new XmlDocument();
                    xmld.XmlResolver = null;
                    xmld.LoadXml(response);
                    string s = null;
                    foreach (XmlNode xn in xmld.DocumentElement.ChildNodes)
                    {
                        XmlElement xe = xn as XmlElement;
                        if (xe != null)
                        {
                            if (xe.Name == "Token")
                                s = xe.InnerText;
                            else if (xe.Name != null)
                                info[xe.Name] = xe.InnerText;
                        }
                    }
                    // A token starting with "!error!" is returned unchanged, and the text after
                    // that prefix goes into ConnectionError.
                    if (Regex.IsMatch(s, "^!error!")) 
                    {
                        ConnectionError = "!iiserr!token!" + s.Substring("!error!".Length);
                    }
                    return s;
                }

                // Other sites answer in one of three forms: "token@@@services" text, an "!error!"
                // message, or otherwise JSON read into TokenDataJs.
                if (!Regex.IsMatch(response, "^(.+?)@@@(.+)$"))
                {
                    if (Regex.IsMatch(response, "^!error!"))
                    {
                        ConnectionError = "!iiserr!token!" + response.Substring("!error!".Length);
                        return response;
                    }
                    var tokenData = fastJSON.json.ToObject<TokenDataJs>(response);
                    if (info != null)
                    {
                        info["CoreUrl"] = tokenData.CoreID;
                        info["TorenUrl"] = tokenData.TorenID;
                        foreach (var s in tokenData.Services.Keys)
                            info[s] = tokenData.Services[s];
                    }
                    return tokenData.Token;
                }
                string token = Regex.Match(response, "^(.+?)@@@(.+)$").Groups[1].Value;
                string serviceList = Regex.Match(response, "^(.+?)@@@(.+)$").Groups[2].Value;

                var services = serviceList.Split('^');
                foreach (string service in services)
                {
                    // Each '^'-separated entry must look like "type=id@value"; entries that do not
                    // are logged and skipped.
                    if (!Regex.IsMatch(service, "^(\\w+)\\s*=\\s*(\\w+)@"))
                    {
                        Logger.WriteError("Token bad service syntax: {0}", service);
                        continue;
                    }
                    string servType = Regex.Match(service, "^(\\w+)\\s*=\\s*(\\w+)@").Groups[1].Value;
                    string servId = service.Substring(Regex.Match(service, "^(\\w+)\\s*=\\s*(\\w+)@").Length);
                    if (servType == "toren")
                        servType = "TorenUrl";
                    if (servType == "core")
                        servType = "CoreUrl";
                    info[servType] = servId;
                }
                return token;
            }
            catch (Exception ex)
            {
                ConnectionError = "!iiserr!token!" + ex.Message;
                return "!error!" + ex.Message;
            }
        }

        /// <summary>
        /// Target of fastJSON deserialization for the JSON token reply; GetToken copies CoreID,
        /// TorenID and every Services entry into info.
        /// </summary>
        public class TokenDataJs
        {
            public string Token;
            public Dictionary<string, string> Services;
            public string CoreID;
            public string TorenID;
        }

        /// <summary>
        /// Renew the given token
        /// </summary>
        public string RenewToken(string url, string token)
        {
            if (url == null)
                throw new Exception("url is null");
            if (!url.EndsWith("/"))
                url += "/" ;
            url += string.Format("Lanralin/CorePerms.svc/RenewToken?oldToken={0}", HttpUtility.UrlEncode(token));

            try
            {
                HttpWebRequest httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                httpWebRequest.CookieContainer = m_Cookies;
                SetReqProxy(httpWebRequest);

                StreamReader sr = new StreamReader(httpWebRequest.GetResponse().GetResponseStream());
                string response = sr.ReadToEnd();
                sr.Close();

                if (m_IIS)
                {
                    XmlDocument xmld = new XmlDocument();
                    xmld.XmlResolver = null;
                    xmld.LoadXml(response);
                    return xmld.DocumentElement.InnerText;
                }
                return response;
            }
            catch (Exception ex)
            {
                ConnectionError ="!iiserr!token!" + ex.Message;
                return "!error!"+ex.Message;
            }
        }

        private string ExtractViewState(string s)
        {
            return ExtractParam(s, "__VIEWSTATE");
        }
        private string ExtractEventValidation(string s)
        {
            return ExtractParam(s, "__EVENTVALIDATION");
        }

        /// <summary>
        /// Finds the first occurrence of param, then the first value=" after it, and returns the
        /// text up to the next quote, URL-encoded so characters such as '+' and '=' survive the
        /// form post. A missing param gives an empty string.
        /// </summary>
        private string ExtractParam(string s, string param)
        {
            string region = "value=\"";
            int paramPos = s.IndexOf(param);
            if (paramPos < 0)
                return "";
            int regionPos = s.IndexOf(region, paramPos);
            int valueBegin = regionPos + region.Length;
            int valueEnd = s.IndexOf("\"", valueBegin);
            return HttpUtility.UrlEncodeUnicode(s.Substring(valueBegin, valueEnd - valueBegin));
        }

        /// <summary>
        /// Selects how SetReqProxy treats each request's proxy.
        /// </summary>
        public enum WebProxyMode { Default, None, DefaultCredentials, DefaultNetworkCredentials };
    }
}
