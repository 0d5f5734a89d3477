/*
 * Talks to a dealer web service: it checks the service's version, logs in for a token, renews the
 * token and keeps a local folder in step with a server download listing. The version that
 * CheckVersion stores picks the route for login and renewal. Without a version they go through
 * IISPermsHelper; with one, form posts to ext/login and ext/renewtoken return JSON read by
 * fastJSON. RenewToken depends on a version stored by an earlier call. On the JSON route, failures
 * come back as strings starting "!error!" with ConnectionError set. Downloads run on a one-shot
 * timer that re-arms itself every ten minutes until EndDownloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace Lanralin.Web
{
    public class LanralinDealerHelper
    {
        class DownloadInfo { public string Url; public string User; public string LocalDir; }

        /// <summary>
        /// Default keeps each request's own proxy untouched. None sends requests without a proxy.
        /// The two credential modes set credentials on the request's proxy.
        /// </summary>
        public enum WebProxyMode { Default, None, DefaultCredentials, DefaultNetworkCredentials }

        /// <summary>
        /// Stays DefaultCredentials when the constructor's proxy string is null or passes none of
        /// its three tests.
        /// </summary>
        public WebProxyMode ProxyMode = WebProxyMode.DefaultCredentials;

        /// <summary>
        /// Holds the last error, prefixed by stage such as "!dealer!ver!" or "!dealer!login!";
        /// successful calls do not clear it.
        /// </summary>
        public string ConnectionError = "";

        /// <summary>
        /// Handles login and renewal whenever CheckVersion leaves no version.
        /// </summary>
        private IISPermsHelper m_OldHelper;

        string m_Version;
        /// <summary>
        /// Also serves as the lock object that guards m_Timer across the download methods and the
        /// timer callback.
        /// </summary>
        DownloadInfo m_DownloadInfo = new DownloadInfo();
        /// <summary>
        /// Null means downloads are stopped; the callback checks it to decide whether to re-arm.
        /// </summary>
        System.Threading.Timer m_Timer;

        public LanralinDealerHelper(string proxy)
        {
            // The raw proxy string goes to IISPermsHelper unchanged, whatever mode is chosen
            // below.
            m_OldHelper = new IISPermsHelper(proxy);

            if (proxy != null)
            {
                if (proxy == (rx)(rx_i)"^none$")
                {
                    ProxyMode = WebProxyMode.None;
                }
                else if (proxy == (rx)(rx_i)"^default$")
                {
                    ProxyMode = WebProxyMode.Default;
                }
                else if (proxy == (rx)(rx_i)"^network$")
                {
                    ProxyMode = WebProxyMode.DefaultNetworkCredentials;
                }
            }
        }

        private void SetReqProxy(HttpWebRequest webRequest)
        {
            // Setting Proxy to null makes the request connect directly.
            if (ProxyMode == WebProxyMode.None)
            {
                webRequest.Proxy = null;
            }
            else if (ProxyMode == WebProxyMode.DefaultCredentials && webRequest.Proxy != null)
            {
                webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
            }
            else if (ProxyMode == WebProxyMode.DefaultNetworkCredentials && webRequest.Proxy != null)
            {
                webRequest.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
        }

        public string Version { get { return m_Version; } }
        public void CheckVersion(string url)
        {
            if (url == null)
                throw new Exception("Dealer.CheckVersion - url is null");

            // A base of "x/app" and a base of "x/app/" both become "x/app/ext/version".
            if (!url.EndsWith("/"))
                url = url + "/";
            url = url + "ext/version";

            try
            {
                HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
                SetReqProxy(webRequest);
                StreamReader reader = new StreamReader(webRequest.GetResponse().GetResponseStream());
                string resp = reader.ReadToEnd();
                reader.Close();

                VersionRespJs versionResp = fastJSON.json.ToObject<VersionRespJs>(resp);

                // A reported error or any exception clears the version, which sends GetToken and
                // RenewToken to the older helper.
                if (!string.IsNullOrEmpty(versionResp.error))
                {
                    ConnectionError = "!dealer!ver!" + versionResp.error;
                    m_Version = null;
                }
                else
                {
                    m_Version = versionResp.version;
                }
            }
            catch (Exception err)
            {
                ConnectionError = "!dealer!ver!" + err.Message;
                m_Version = null;
            }
        }

        public string GetToken(string url, string user, string password, string program, string machine, ref Dictionary<string, string> info)
        {
            if (url == null)
                throw new Exception("Dealer.GetToken - url is null");

            // Logged before CheckVersion, so Version here is the one from any earlier call, or
            // null on the first call.
            Logger.WriteInfo("Dealer login/gettoken to {0} user={1} software={2} proxymode={3} ver={4}", url, user ?? "null", program ?? "null", ProxyMode, Version);

            CheckVersion(url);
            if (string.IsNullOrEmpty(m_Version))
            {
                // On the older path, a failed login copies the helper's error and returns a fixed
                // error token.
                if (!m_OldHelper.Login(url, user, password, program))
                {
                    ConnectionError = m_OldHelper.ConnectionError;
                    return "!error!iis login";
                }

                string token = m_OldHelper.GetToken(url, program, machine, "", "", ref info);

                // When the token is non-null and the comparison holds, info gains a "downloads"
                // entry: a base of "x/app" gives "x/app/Downloads".
                if (token != null && token != (rx)"^!error!")
                {
                    string dw = url;
                    if (!dw.EndsWith("/")) { dw += "/"; }
                    dw += "Downloads";
                    info["downloads"] = dw;
                }

                return token;

            }
            else
            {
                try
                {
                    // Each field is URL-encoded, so characters such as & or = in a value cannot
                    // break the form body.
                    string post = string.Format("username={0}&password={1}&program={2}&machine={3}",
                                                HttpUtility.UrlEncode(user),
                                                HttpUtility.UrlEncode(password),
                                                HttpUtility.UrlEncode(program),
                                                HttpUtility.UrlEncode(machine));
                    string resp = GetHttpPostResponse(url, "login", post);

                    TokenRespJs tokenResp = fastJSON.json.ToObject<TokenRespJs>(resp);

                    if (!string.IsNullOrEmpty(tokenResp.error))
                    {
                        ConnectionError = "!dealer!login!" + tokenResp.error;
                        return "!error!token!" + tokenResp.error;
                    }

                    // The service names "toren" and "core" are stored as TorenUrl and CoreUrl;
                    // other names are copied as they are. info must be non-null. A response
                    // without services throws here and is returned as an "!error!" string.
                    foreach (string serviceKey in tokenResp.services.Keys)
                    {
                        string key = serviceKey;
                        if (key == "toren")
                            key = "TorenUrl";
                        if (key == "core")
                            key = "CoreUrl";

                        info[key] = tokenResp.services[serviceKey].url;
                    }

                    return tokenResp.token;
                }
                catch (Exception err)
                {
                    ConnectionError = "!dealer!login!" + err.Message;
                    return "!error!" + err.Message;
                }
            }
        }

        public string RenewToken(string url, string token)
        {
            if (url == null)
                throw new Exception("url is null");

            // Uses the version from the last CheckVersion, so calling this before any login takes
            // the older helper's path.
            if (string.IsNullOrEmpty(m_Version))
            {
                return m_OldHelper.RenewToken(url, token);
            }
            else
            {
                try
                {
                    string post = string.Format("oldToken={0}", HttpUtility.UrlEncode(token));
                    string resp = GetHttpPostResponse(url, "renewtoken", post);
                    TokenRespJs tokenResp = fastJSON.json.ToObject<TokenRespJs>(resp);
                    if (!string.IsNullOrEmpty(tokenResp.error))
                    {
                        ConnectionError = "!dealer!token!" + tokenResp.error;
                        return "!error!token!" + tokenResp.error;
                    }
                    return tokenResp.token;
                }
                catch (Exception err)
                {
                    ConnectionError = "!dealer!token!" + err.Message;
                    return "!error!" + err.Message;
                }
            }
        }


        /// <summary>
        /// Posts to the base plus "ext/" plus topic, so topic "login" on "x/app" goes to
        /// "x/app/ext/login".
        /// </summary>
        string GetHttpPostResponse(string url, string topic, string postData)
        {
            if (!url.EndsWith("/"))
                url = url + "/";
            url = url + "ext/" + topic;

            HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;

            webRequest.KeepAlive = true;
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";
            webRequest.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)";
            // Redirects are not followed, so a 302 reply is read as it is and accepted below along
            // with 200.
            webRequest.AllowAutoRedirect = false;
            SetReqProxy(webRequest);

            StreamWriter writer = new StreamWriter(webRequest.GetRequestStream());
            writer.Write(postData);
            writer.Close();

            WebResponse webResponse = webRequest.GetResponse();
            HttpWebResponse httpWebResponse = webResponse as HttpWebResponse;

            // GetResponse throws for 4xx and 5xx statuses, and both callers catch that. This
            // branch handles other non-success replies and returns "!error!http" to the caller as
            // the body.
            if (httpWebResponse == null || (httpWebResponse.StatusCode != HttpStatusCode.Found && httpWebResponse.StatusCode != HttpStatusCode.OK))
            {
                ConnectionError = "!dealer!http response";
                if (httpWebResponse == null)
                {
                    Logger.WriteError("Failed to login to {0}. bad http response", url);
                }
                else
                {
                    Logger.WriteError("Failed to login to {0}. Http error = {1} {2}", url, httpWebResponse.StatusCode, httpWebResponse.StatusDescription);
                }

                webResponse.Close();
                return "!error!http";
            }

            StreamReader reader = new StreamReader(webRequest.GetResponse().GetResponseStream());
            string resp = reader.ReadToEnd();
            webResponse.Close();
            return resp;
        }


        #region Downloads
        public void StartDownloads(string url, string user, string localdir)
        {
            // Only one download loop runs per instance; a second start throws until EndDownloads
            // has run.
            lock (m_DownloadInfo)
            {
                if (m_Timer != null)
                    throw new AceException("Cant start multiple downloads");

                m_DownloadInfo.Url = url;
                m_DownloadInfo.User = user;
                m_DownloadInfo.LocalDir = localdir;
                // Fires once after 10 seconds. The period is infinite and the callback re-arms the
                // timer itself, so runs never overlap.
                m_Timer = new System.Threading.Timer(DownloadTimer, null, 10000, Timeout.Infinite);
            }
        }

        public void EndDownloads()
        {
            lock (m_DownloadInfo)
            {
                if (m_Timer == null)
                    return;

                // Nulling the timer under the lock tells a running callback not to re-arm.
                m_Timer.Change(Timeout.Infinite, Timeout.Infinite);
                m_Timer.Dispose();
                m_Timer = null;

            }
        }

        void DownloadTimer(object state)
        {
            lock (m_DownloadInfo)
            {
                if (m_Timer == null)
                    return;

                // Pauses the timer and then leaves the lock, so the downloads below do not block
                // EndDownloads.
                m_Timer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            Logger.WriteVerbose("Checking download files...");

            try
            {
                List<DealerFileInfo> availableFiles = GetAvailableFiles(m_DownloadInfo.Url, m_DownloadInfo.User);
                if (availableFiles != null)
                {
                    foreach (DealerFileInfo fileInfo in availableFiles)
                    {
                        // User files carry a "user/" prefix in Name, so only the last part names
                        // the local file.
                        string name = System.IO.Path.GetFileName(fileInfo.Name);
                        string localFname = System.IO.Path.Combine(m_DownloadInfo.LocalDir, name);
                        FileInfo f = new FileInfo(localFname);
                        if (f.Exists)
                        {
                            Logger.WriteVerbose("Check download file {0}: {1} vs {2}, {3} vs {4}",
                                                fileInfo.Name,
                                                fileInfo.Date,
                                                f.LastWriteTime,
                                                fileInfo.Size,
                                                f.Length);

                            // A local file is skipped only when both its last write time and its
                            // length equal the listing's. A listing date that failed to parse is
                            // DateTime.MinValue and differs from a real file time, so that file is
                            // downloaded again.
                            if (f.LastWriteTime == fileInfo.Date && f.Length == fileInfo.Size)
                                continue;
                        }

                        string source = m_DownloadInfo.Url;
                        if (DownLoadFile(source, fileInfo, m_DownloadInfo.LocalDir))
                        {
                            Logger.WriteVerbose("Sucessfully downloaded file {0} from {1} to {2}",
                                                fileInfo.Name,
                                                source,
                                                m_DownloadInfo.LocalDir);
                        }
                        else
                        {
                            Logger.WriteWarning("Failed to download file {0} from {1} to {2}",
                                                fileInfo.Name,
                                                source,
                                                m_DownloadInfo.LocalDir);
                        }
                    }
                }
            }
            catch (Exception err)
            {
                Logger.WriteException(err, "error downloading files");
            }

            lock (m_DownloadInfo)
            {
                // Re-armed for 10 * 60 * 1000 ms, which is ten minutes, even after an error,
                // unless EndDownloads has run.
                if (m_Timer != null)
                    m_Timer.Change(10 * 60 * 1000, Timeout.Infinite);
            }
        }

        List<DealerFileInfo> GetAvailableFiles(string url, string user)
        {
            // The shared listing is fetched with error logging on; the user listing is optional
            // and is fetched quietly.
            List<DealerFileInfo> list = GetAvailableFiles(url, true);
            if (string.IsNullOrEmpty(user))
                return list;

            // Slashes are trimmed, so base "x/Downloads/" and user "/u" give "x/Downloads/u".
            string userUrl = url.TrimEnd('/') + '/' + user.TrimStart('/');
            List<DealerFileInfo> userFiles = GetAvailableFiles(userUrl, false);
            if (userFiles == null)
            {
                Logger.WriteVerbose("No user downloads directory: {0}", userUrl);
                return list;
            }

            List<DealerFileInfo> filesToRemove = new List<DealerFileInfo>();
            foreach (DealerFileInfo userFile in userFiles)
            {
                string fileName = userFile.Name;
                foreach (DealerFileInfo file in list)
                {
                    // A user file replaces any shared file of the same name, compared without
                    // regard to case.
                    if (file.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase))
                        filesToRemove.Add(file);
                }
                // The user-folder prefix makes DownLoadFile fetch the file from the user subfolder
                // of the base URL.
                userFile.Name = user + "/" + fileName;
                foreach (DealerFileInfo file in filesToRemove)
                    list.Remove(file);
            }

            list.AddRange(userFiles);
            return list;
        }

        List<DealerFileInfo> GetAvailableFiles(string url, bool dispErr = true)
        {
            if (url == null)
                throw new AceException("url is null");

            string resp="";
            try
            {
                HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
                SetReqProxy(webRequest);
                StreamReader reader = new StreamReader(webRequest.GetResponse().GetResponseStream());
                resp = reader.ReadToEnd();
                reader.Close();
            }
            catch (Exception ex)
            {
                if (dispErr)
                    Logger.WriteException(ex, "bad directory listing response for " + url);
                return null;
            }

            // Each entry is expected as "<br>", then date text, a byte count and a link whose text
            // is the file name; groups 1, 2 and 3 capture these. The lazy date group stops before
            // the whitespace and digits of the size.
            Regex regex = new Regex("<br>\\s*([^<>]*?)\\s+(\\d+)\\s*<a href=[^>]+>([^<]+)</a?", RegexOptions.IgnoreCase);
            MatchCollection matches = regex.Matches(resp);

            List<DealerFileInfo> files = new List<DealerFileInfo>();
            foreach (Match match in matches)
            {
                DealerFileInfo fileInfo = new DealerFileInfo();
                string date= match.Groups[1].Value;
                string bytes = match.Groups[2].Value;
                fileInfo.Name = match.Groups[3].Value;

                if (fileInfo.Name == (rx)(rx_i)@"\bweb\.config$")
                    continue;

                // One pass replaces each pair of spaces with one space, so two spaces become one
                // but three become two before parsing.
                date = Regex.Replace(date, "  ", " ");
                // The date must fit M/d/yyyy h:mm tt in the invariant culture; anything else
                // becomes DateTime.MinValue. A bad size becomes 0, and in both cases the entry is
                // still kept.
                if (!DateTime.TryParseExact(date, "M/d/yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out fileInfo.Date))
                {
                    fileInfo.Date = DateTime.MinValue;
                }

                if (!long.TryParse(bytes, out fileInfo.Size))
                {
                    fileInfo.Size = 0;
                }

                files.Add(fileInfo);
            }

            return files;
        }

        public class DealerFileInfo
        {
            public DateTime Date;
            public long Size;
            public string Name;
        }

        bool DownLoadFile(string url, DealerFileInfo dfi, string downDir)
        {
            if (url == null)
                throw new Exception("url is null");

            string name = dfi.Name;
            if (!url.EndsWith("/"))
                url = url + "/";
            // Name may include the user prefix, so the file is then fetched from that subfolder.
            url = url + name;

            WebClient webClient = new WebClient();
            string fnameTmp = null;
            try
            {
                // the proxy that SetReqProxy gives the helper's other requests
                HttpWebRequest proxyRequest = WebRequest.Create(url) as HttpWebRequest;
                SetReqProxy(proxyRequest);
                webClient.Proxy = proxyRequest.Proxy;
                
                name = Path.GetFileName(name);
                // The download goes to a temp file first, so a failed transfer leaves the file in
                // downDir untouched.
                fnameTmp = AceFile.Instance.GetTempFileName("", name);
                webClient.DownloadFile(url, fnameTmp);

                return AceFile.MoveFileWithTime(fnameTmp, Path.Combine(downDir, name), dfi.Date);
            }
            catch (Exception ex)
            {
                // Any exception, from the proxy setup through the final move, is logged and
                // reported as false.
                Logger.WriteException(ex, string.Format("exception in download file {0} from {1} to {2}", dfi.Name, url, downDir));
                return false;
            }
            finally
            {
                webClient.Dispose();
                // a temp file that was not moved into downDir
                if (fnameTmp != null && File.Exists(fnameTmp))
                    File.Delete(fnameTmp);
            }
        }
        #endregion

#pragma warning disable 0169, 0649

        /// <summary>
        /// fastJSON fills these fields by name. A non-empty error marks failure, and an empty
        /// version sends login to the older helper.
        /// </summary>
        public class VersionRespJs
        {
            public string version;
            public string error;
        }

        public class ServiceInfoJs
        {
            public string id;
            public string url;
        }

        /// <summary>
        /// services maps a service name to its info; only url is read, and only in GetToken.
        /// </summary>
        public class TokenRespJs
        {
            public string expire;
            public string token;
            public string error;

            public Dictionary<string, ServiceInfoJs> services;
        }

#pragma warning restore 0169, 0649
    }
}
