/*
 * Maps file names to real paths across three roots: the ApplicationData folder under the run
 * directory, an optional user data folder, and per-user folders Users\<name> beneath that user
 * data folder. GetFile, OpenFile and GetUserFiles read from these roots in a fixed order: per-user
 * first, then shared user data, then the application folder. Write paths and folder creation are
 * built under the user roots, and rooted paths inside the application folder are refused. The
 * static constructor builds Instance with no user data, so Init must be given a user data folder
 * before any write, copy or new-name method returns something other than null or false. Each user
 * name is first passed through StripUser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Imaging;

namespace Lanralin
{
    /// <summary>
    /// One shared Instance holds the roots; Init can be called again later to change them.
    /// </summary>
    public class AceFile
    {
        /// <summary>
        /// Null or empty names become empty, which every caller treats as "no per-user folder".
        /// Otherwise the name is tested against three runs of word characters joined by '!'. On a
        /// match the result is rx.D2, and if there is no match the name comes back unchanged.
        /// </summary>
        private static string StripUser(string username)
        {
            if (string.IsNullOrEmpty(username))
                return String.Empty;

            if (username == (rx)@"^(\w*)!(\w*)!(\w*)$")
                return rx.D2;

            return username;
        }

        /// <summary>
        /// Created and initialized in the static constructor, so it is ready before any member is
        /// first used.
        /// </summary>
        public static readonly AceFile Instance;

        /// <summary>
        /// Set only by Init, to the given runDir or else to the application base folder.
        /// </summary>
        private string m_RunDir;
        /// <summary>
        /// Always RunDir\ApplicationData. This is the read-only application root: writes and folder
        /// creation that land under it are refused.
        /// </summary>
        private string m_AceAppData;
        /// <summary>
        /// May be null or empty. IsValidUserAppData is false in that case, and every write, copy or
        /// new-name method then returns null or false.
        /// </summary>
        private string m_UserAppData;
        /// <summary>
        /// Built lazily by GetInvalidFileNameRegex and shared by every instance.
        /// </summary>
        private static string m_InvalidFileNameRegex;

        /// <summary>
        /// Subfolder names placed under the per-user or shared user root by GetUserFolder.
        /// </summary>
        private const string FOLDER_TEMPEXCEL = "Excel";
        private const string FOLDER_TEMP = "Temp";
        /// <summary>
        /// Name of the folder under the user root that WriteUserFile assigns to writer.OldPath.
        /// </summary>
        private const string OLD_DIR = "Old";

        /// <summary>
        /// Init(null) gives RunDir the application base, AceAppData the ApplicationData folder
        /// beneath it, and no user data.
        /// </summary>
        static AceFile()
        {
            Instance = new AceFile();
            Instance.Init(null);
        }

        public void Init(string userAppData)
        {
            Init(userAppData, null);
        }

        /// <summary>
        /// A given runDir must exist, or AceException is thrown. AceAppData is derived through the
        /// RunDir property, so RunDir has to be set first. A non-empty userAppData must also exist,
        /// but it has already been stored in m_UserAppData when that check throws.
        /// </summary>
        public void Init(string userAppData, string runDir)
        {
            m_UserAppData = userAppData;

            if (!string.IsNullOrEmpty(runDir))
            {
                m_RunDir = runDir;
                if (!Directory.Exists(m_RunDir))
                    throw new AceException(string.Format("AceFile.Init: RunDir is not exist {0}", m_RunDir));
            }
            else
            {
                m_RunDir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            }

            m_AceAppData = Path.Combine(RunDir, "ApplicationData");
            if (!string.IsNullOrEmpty(m_UserAppData))
            {
                if (!Directory.Exists(m_UserAppData))
                    throw new AceException(string.Format("AceFile: UseAppDir is not exist {0}", m_UserAppData));
            }

			if (!string.IsNullOrEmpty(userAppData))
			{
				Logger.WriteInfo("AceFile init User ApplicationData on '{0}'", userAppData);
			}

        }

        /// <summary>
        /// Probes write access by creating and deleting a scratch file. The result is false for
        /// null, empty or missing folders, and for any exception during the create or the delete.
        /// </summary>
        public static bool IsWritableFolder(string dir)
        {
            if (string.IsNullOrEmpty(dir))
                return false;

            if (!Directory.Exists(dir))
                return false;

            try
            {
                // A fresh Guid name means the probe cannot overwrite or delete a file that already
                // exists.
                string fname = Path.Combine(dir, Guid.NewGuid().ToString() + ".tmp");
                using (FileStream fs = File.Open(fname, FileMode.Create, FileAccess.Write))
                {
                }
                File.Delete(fname);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public string RunDir
        {
            // e.g. c:\Usage\Bin
            get
            {
                // Trace.Assert only reports the problem; the empty value is still returned.
                Trace.Assert(!String.IsNullOrEmpty(m_RunDir));
                return m_RunDir;
            }
        }

        public string AceAppData
        {
            get
            {
                Trace.Assert(!String.IsNullOrEmpty(m_AceAppData));
                return m_AceAppData;
            }
        }

        // can be null if invalid
        public string UserAppData
        {
            get
            {
                return m_UserAppData;
            }
        }

        /// <summary>
        /// Deletes files matching tmp*.tmp in the system temp folder (Path.GetTempPath).
        /// </summary>
        public void ClearTempFolders(string userName)
        {
            userName = StripUser(userName);

            ClearTempFolder(Path.GetTempPath(), "tmp", "tmp");
        }

        /// <summary>
        /// Deletes files matching prefix*.extension directly in folder; a missing folder is
        /// ignored. Each file that cannot be deleted is logged and skipped, so one locked file does
        /// not stop the rest.
        /// </summary>
        private void ClearTempFolder(string folder, string prefix, string extension)
        {
            if (!Directory.Exists(folder))
                return;

            string[] files = Directory.GetFiles(folder, prefix + "*." + extension);
            foreach (string file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    Logger.WriteInfo("Failed to delete temp file '{0}'", file);
                }
            }
        }
		/// <summary>
		/// Appends a /users/username/folder from given folder
		/// </summary>
		public string GetUserNameRelFolder(string userName)
		{
			userName = StripUser(userName);

			return Path.Combine(USERS_DIR, userName);
		}

		/// <summary>
		/// Appends a /users/username/folder from given folder
		/// </summary>
		public string GetUserNameRelFolder(string userName, string folder)
		{
			userName = StripUser(userName);

			if (string.IsNullOrEmpty(userName))
				return folder;

			return Path.Combine(Path.Combine(USERS_DIR, userName), folder);
		}

		/// <summary>
		/// Returns a /users/username/folder from UserAppData
		/// </summary>
		public string GetUserNameAppDataFolder(string userName)
		{
			userName = StripUser(userName);

			// Returns UserAppData itself when there is no name, so it can be null when user data
			// is not set.
			if (string.IsNullOrEmpty(userName))
				return UserAppData;

			return Path.Combine(UserAppData, Instance.GetUserNameRelFolder(userName));
		}

        public string GetTempExcelFolderName(string userName)
        {
            return GetTempExcelFolderName(userName, false);
        }

        public string GetTempExcelFolderName(string userName, bool create)
        {
            return GetUserFolder(userName, FOLDER_TEMPEXCEL, create);
        }

        /// <summary>
        /// Unlike GetTempExcelFolderName, this creates the folder by default.
        /// </summary>
        public string GetTempUserFolder(string userName, bool create = true)
        {
            return GetUserFolder(userName, FOLDER_TEMP, create);
        }

        /// <summary>
        /// The user Temp folder is created first. The result is null when there is no user data or
        /// the folder cannot be created, because CreateUserFolder returns null in that case.
        /// </summary>
        public string GetTempFileName(string userName, string fileName)
        {
            string folder = GetTempUserFolder(userName, true);
            if (folder == null)
                return null;

            return Path.Combine(folder, AceTextStreamWriter.GetTempFileName(fileName));
        }

        // returns true if succcessfll
        public static bool MoveFileWithTime(string target, string dest, DateTime time)
        {
            try
            {
                if (!File.Exists(target))
                    return false;

                File.SetLastWriteTime(target, time);
                if (File.Exists(dest))
                    File.Delete(dest);

                File.Move(target, dest);
                return true;
            }
            catch (Exception x)
            {
                Logger.WriteException(x, String.Format("Fail to copy file {0} to {1}", target, dest));
                return false;
            }
        }

        private string GetUserFolder(string userName, string tmpFolderName, bool create)
        {
            if (!IsValidUserAppData())
                return null;

            userName = StripUser(userName);

            string tmpFolder = UserAppData;
            // ok for autobuild?
            if (!String.IsNullOrEmpty(userName))
            {
                tmpFolder = Path.Combine(UserAppData, GetUserNameRelFolder(userName));
            }

            string result = Path.Combine(tmpFolder, tmpFolderName);

            if (create)
            {
                result = CreateUserFolder(userName, result);
            }

            return result;
        }

        /// <summary>
        /// Builds a regex character class from Path.GetInvalidFileNameChars. Regex.Replace with "."
        /// and "\$0" puts a backslash before each character that "." matches, which is every
        /// character except newline. This way characters such as ']' or '\' keep their literal
        /// meaning inside the brackets. The result is cached after the first call.
        /// </summary>
        public static string GetInvalidFileNameRegex()
        {
            if (string.IsNullOrEmpty(m_InvalidFileNameRegex))
            {
                char[] c = Path.GetInvalidFileNameChars();
                string chars = new string(c);
                chars = Regex.Replace(chars, ".", @"\$0");
                m_InvalidFileNameRegex = "[" + chars + "]";
            }
            return m_InvalidFileNameRegex;
        }

        /// <summary>
        /// check if a file name contatins unallowed chars
        /// </summary>
        public static bool IsValidFileName(string fname)
        {
            string regex = GetInvalidFileNameRegex();
            Match m = Regex.Match(fname, regex);
            return !m.Success;
        }

        /// <summary>
        /// replace unallowed chars in file name with valid ones
        /// </summary>
        public static string GetValidFileName(string fname)
        {
            string regex = GetInvalidFileNameRegex();
            // Invalid characters are removed, not substituted. On Windows, "a:b?.txt" becomes
            // "ab.txt".
            return Regex.Replace(fname, regex, "");
        }


        /// <summary>
        /// An empty fname gives null. Otherwise dir is joined in front and all roots are searched.
        /// </summary>
        public string GetFile(string userName, string dir, string fname)
        {
            if (string.IsNullOrEmpty(fname))
                return null;
            if (!string.IsNullOrEmpty(dir))
                fname = Path.Combine(dir, fname);
            return GetFile(userName, fname, false);
        }

        /// <summary>
        /// Same as GetFile, but only the first user-data candidate is checked.
        /// </summary>
        public string GetUserNameFile(string userName, string dir, string fname)
        {
            if (string.IsNullOrEmpty(fname))
                return null;
            if (!string.IsNullOrEmpty(dir))
                fname = Path.Combine(dir, fname);
            return GetFile(userName, fname, true);
        }

        // returns path or null
        public string GetFile(string userName, string fname, bool userFolderOnly = false)
        {
            if (string.IsNullOrEmpty(fname))
                return null;

            userName = StripUser(userName);

            if (Path.IsPathRooted(fname))
            {
                // no special aspect for user folder
                if (File.Exists(fname))
                    return fname;
                return null;
            }

            // first the user file dir
            string path;
            if (IsValidUserAppData())
            {
                // 2009/11/22 - prepend with user private folder path
                if (!string.IsNullOrEmpty(userName))
                {
                    string userPrivateFolder = Path.Combine(UserAppData, GetUserNameRelFolder(userName));
                    path = Path.Combine(userPrivateFolder, fname);
                    if (File.Exists(path))
                        return path;
                    if (userFolderOnly)
                        return null;
                }

                path = Path.Combine(UserAppData, fname);
                if (File.Exists(path))
                    return path;
                if (userFolderOnly)
                    return null;
            }
            else
            {
                if (userFolderOnly)
                    return null;
            }

            // The application folder is the last fallback, reached only when userFolderOnly is
            // false.
            path = Path.Combine(AceAppData, fname);
            if (File.Exists(path))
                return path;


            return null;
        }


        public bool FileExists(string userName, string dir, string fname)
        {
            return !string.IsNullOrEmpty(GetFile(userName, dir, fname));
        }

        public bool FileExists(string userName, string fname)
        {
            return !string.IsNullOrEmpty(GetFile(userName, fname, false));
        }


        public string GetFilePathForWrite(string userName, string path, string fname)
        {
            if (!string.IsNullOrEmpty(path))
                fname = Path.Combine(path, fname);
            return GetFilePathForWrite(userName, fname);
        }

        public string GetFilePathForWrite(string userName, string fname)
        {
            if (!IsValidUserAppData())
            {
                return null;
            }

            userName = StripUser(userName);
            string path;
            if (Path.IsPathRooted(fname))
            {
                path = fname;
                if (IsRootedSysPath(path))
                    throw new AceException(string.Format("Write {0} to AceAppFolder is not allowed.", path));
            }
            else
            {
                string root = UserAppData;
                if (!String.IsNullOrEmpty(userName))
                {
                    root = Path.Combine(UserAppData, GetUserNameRelFolder(userName));
                }
                path = Path.Combine(root, fname);
            }
            return path;
        }

        /// <summary>
        /// Only checks that the value is non-empty; Init already checked that the folder exists.
        /// </summary>
        private bool IsValidUserAppData()
        {
            return !String.IsNullOrEmpty(UserAppData);
        }

        /// <summary>
        /// A case-insensitive prefix test against AceAppData on both strings as given, with no path
        /// normalization.
        /// </summary>
        private bool IsRootedSysPath(string fname)
        {
            if (string.IsNullOrEmpty(fname))
                return false;
            string lc = AceAppData.ToLower();
            return fname.ToLower().StartsWith(lc);
        }

        /// <summary>
        /// A relative name is resolved against the process's current directory, not RunDir. If
        /// Path.Combine throws, for example on invalid characters, the result is false.
        /// </summary>
        public bool IsSysPath(string fname)
        {
            if (string.IsNullOrEmpty(fname))
                return false;

            if (!Path.IsPathRooted(fname))
            {
                try
                {
                    fname = Path.Combine(Environment.CurrentDirectory, fname);
                }
                catch
                {
                    return false;
                }
            }
            return IsRootedSysPath(fname);
        }

        /// <summary>
        /// remember the question is if we can write to the target only (not a temp file)
        /// </summary>
        /// <param name="fname">file to we want to write to</param>
        public bool AllowWriteUserFile(string fname, out string reason)
        {
            reason = string.Empty;

            if (string.IsNullOrEmpty(fname) || IsSysPath(fname))
            {
                reason = "bad path";
                return false;
            }

            try
            {
                if (File.Exists(fname))
                {
                    using (FileStream fs = File.Open(fname, FileMode.Open, FileAccess.Write))
                    {
                    }
                    return true;
                }

                // if none exists try to create one and delete
                string dir = Path.GetDirectoryName(fname);
                if (Directory.Exists(dir))
                {
                    using (FileStream fs = File.Open(fname, FileMode.Create, FileAccess.Write))
                    {
                    }
                    File.Delete(fname);
                    return true;
                }

                // now re-create the parent dirs
                if (!AllowToCreateDirectory(dir))
                {
                    reason = "Cannot create directory " + dir;
                    return false;
                }
                return true;

            }
            catch (Exception x)
            {
                reason = x.GetType().Name;
                return false;
            }
        }

        // 2009/07/13 added to catch access denied
        private bool AllowToCreateDirectory(string path)
        {
            if (path == null)
                return false;
            // concider this case
            if (Directory.Exists(path))
                return true;

            // creat parent tree and remove it if needed
            string parent = Path.GetDirectoryName(path);

            if (string.IsNullOrEmpty(parent) || Directory.Exists(parent))
            {
                try
                {
                    Directory.CreateDirectory(path);

                    Directory.Delete(path);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return AllowToCreateDirectory(parent);
        }

        public StreamReader OpenFile(string userName, string dir, string fname)
        {
            if (!string.IsNullOrEmpty(dir))
                fname = Path.Combine(dir, fname);
            return OpenFile(userName, fname);
        }

        /// <summary>
        /// The lookup uses GetFile with every root, so the reader may come from the per-user,
        /// shared or application folder. The result is null when nothing is found or the reader
        /// cannot be opened. The caller owns the reader and must close it.
        /// </summary>
        public StreamReader OpenFile(string userName, string fname)
        {
            string path = GetFile(userName, fname);
            Logger.WriteVerbose("AceFile.OpenFile({0}) - reading file '{1}'", fname, path);
            if (string.IsNullOrEmpty(path))
                return null;
            if (!File.Exists(path))
                return null;

            try
            {
                return new StreamReader(path);
            }
            catch
            {
                return null;
            }
        }


        public AceTextStreamWriter WriteUserFile(string userName, string dir, string fname)
        {
            if (!string.IsNullOrEmpty(dir))
                fname = Path.Combine(dir, fname);
            return WriteUserFile(userName, fname);
        }

        public AceTextStreamWriter WriteUserFile(string userName, string fname)
        {
            return WriteUserFile(userName, fname, false);
        }

        public AceTextStreamWriter WriteUserFile(string userName, string fname, Encoding encoding)
        {
            return WriteUserFile(userName, fname, false, encoding);
        }

        public bool TryWriteUserFile(string userName, string dir, string fname, string content)
        {
            if (!string.IsNullOrEmpty(dir))
                fname = Path.Combine(dir, fname);
            return TryWriteUserFile(userName, fname, content);
        }

        /// <summary>
        /// The typed local selects the Encoding overload. A bare null literal would be ambiguous
        /// with the string dir overload.
        /// </summary>
        public bool TryWriteUserFile(string userName, string fname, string content)
        {
            Encoding encoding = null;
            return TryWriteUserFile(userName, fname, content, encoding);
        }

        /// <summary>
        /// A null content is written as an empty file. Close is attempted even after a failed write
        /// so the file is released. A failure in either step gives false, and a null writer also
        /// gives false.
        /// </summary>
        public bool TryWriteUserFile(string userName, string fname, string content, Encoding encoding)
        {
            AceTextStreamWriter writer = WriteUserFile(userName, fname, false, encoding);
            if (writer == null)
                return false;
            if (content == null)
                content = string.Empty;
            bool success = true;
            try
            {
                writer.Write(content);
            }
            catch
            {
                success = false;
            }
            try
            {
                writer.Close();
            }
            catch
            {
                success = false;
            }
            return success;
        }

        public AceTextStreamWriter WriteUserFileWithOld(string userName, string fname)
        {
            return WriteUserFile(userName, fname, true);
        }

        public AceTextStreamWriter WriteUserFileWithOld(string userName, string dir, string fname)
        {
            if (!string.IsNullOrEmpty(dir))
                fname = Path.Combine(dir, fname);
            return WriteUserFileWithOld(userName, fname);
        }

        public AceTextStreamWriter WriteUserFile(string userName, string fname, bool withOld)
        {
            return WriteUserFile(userName, fname, withOld, null);
        }

        // 2011/06/11 - used when converting (at site.convert) to UTF8
        public AceTextStreamWriter WriteUserFile(string userName, string fname, bool withOld, Encoding encoding)
        {
            string path = GetFilePathForWrite(userName, fname);
            if (String.IsNullOrEmpty(path))
                return null;

            userName = StripUser(userName);

            try
            {
                string dir = Path.GetDirectoryName(path);
                // Creates the target's parent folder. The returned path is not checked, so a
                // creation failure shows up when the writer opens the file.
                CreateUserFolder(userName, dir);
                AceTextStreamWriter writer = new AceTextStreamWriter(path, withOld, encoding);
                // set old path
                string oldRoot = UserAppData;
                if (!String.IsNullOrEmpty(userName))
                {
                    oldRoot = Path.Combine(UserAppData, GetUserNameRelFolder(userName));
                }
                writer.OldPath = Path.Combine(oldRoot, OLD_DIR);
                return writer;
            }
            catch
            {
                return null;
            }
        }

        private const string USERS_DIR = "Users";

        // new:20/12/06
        public bool TryDelUserFile(string userName, string fname)
        {
            if (Path.IsPathRooted(fname) && IsRootedSysPath(fname))
                return false;

            string path = GetFilePathForWrite(userName, fname);
            if (String.IsNullOrEmpty(path))
                return true; // 2008/11/11 - not important as there is no user appdata

            if (!File.Exists(path))
                return true;

            try
            {
                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // new:20/12/06
        public bool TryDelUserFile(string userName, string dir, string fname)
        {
            if (!string.IsNullOrEmpty(dir))
                fname = Path.Combine(dir, fname);
            return TryDelUserFile(userName, fname);
        }


        // new:28/3/06
        public bool TryReadUserXmlFile(string userName, XmlDocument doc, string dir, string fname)
        {
            // dir is joined only when both parts are non-empty; otherwise fname is used alone.
            if (!string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(fname))
                fname = Path.Combine(dir, fname);
            return TryReadUserXmlFile(userName, doc, fname);
        }

        // new:28/3/06
        public bool TryReadUserXmlFile(string userName, XmlDocument doc, string fname)
        {
            Logger.WriteVerbose("TryReadUserXmlFile {0} - start", fname);
            StreamReader sr = OpenFile(userName, fname);
            if (sr == null)
            {
                Logger.WriteVerbose("TryReadUserXmlFile {0} - failed to open stream", fname);
                return false;
            }
            bool success = false;
            try
            {
                // With no resolver, Load does not fetch external DTDs or entities named in the
                // file.
                doc.XmlResolver = null;
                doc.Load(sr);
                sr.Close();
                success = true;
            }
            catch (Exception x)
            {
                Logger.WriteException(x, string.Format("TryReadUserXmlFile {0} load/close failed", fname));
                sr.Close();
            }
            if (success)
                Logger.WriteVerbose("TryReadUserXmlFile - end ok");
            return success;
        }


        // new:30/3/06
        public bool TryWriteUserXmlFile(string userName, XmlDocument doc, string dir, string fname)
        {
            if (!string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(fname))
                fname = Path.Combine(dir, fname);
            return TryWriteUserXmlFile(userName, doc, fname);
        }

        // new:30/3/06
        public bool TryWriteUserXmlFile(string userName, XmlDocument doc, string fname)
        {
            return TryWriteUserXmlFile(userName, doc, fname, false);
        }

        public bool TryWriteUserXmlFileWithOld(string userName, XmlDocument doc, string dir, string fname)
        {
            if (!string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(fname))
                fname = Path.Combine(dir, fname);
            return TryWriteUserXmlFileWithOld(userName, doc, fname);
        }

        public bool TryWriteUserXmlFileWithOld(string userName, XmlDocument doc, string fname)
        {
            return TryWriteUserXmlFile(userName, doc, fname, true);
        }

        // 2008/10/27 - add space,newline formatting by default
        public bool TryWriteUserXmlFile(string userName, XmlDocument doc, string fname, bool withOld)
        {
            Logger.WriteVerbose("TryWriteUserXmlFile {0} - start", fname);
            string outer = IndentDoc(doc);
            if (outer == null || !outer.Contains("<"))
            {
                Logger.WriteError("AceFile.TryWriteUserXmlFile - failed to get indeneted string of {0}", fname);
                LogBadXmlDoc(doc);
                outer = doc.OuterXml;
                if (outer == null || !outer.Contains("<"))
                    throw new AceException("AceFile.TryWriteUserXmlFile() - Failed saving file {0} because xmldocument has a BAD outer xml", fname);
            }
            AceTextStreamWriter writer = WriteUserFile(userName, fname, withOld);
            if (writer == null)
            {
                Logger.WriteError("TryWriteUserXmlFile {0}- failed to get stream", fname);
                return false;
            }
            bool success = false;
            try
            {
                writer.StreamWriter.Write(outer);
                writer.Close();
                success = true;
            }
            catch (Exception x)
            {
                Logger.WriteException(x, string.Format("TryWriteUserXmlFile {0} write/close failed", fname));
            }
            writer.Dispose();
            if (success)
                Logger.WriteVerbose("TryWriteUserXmlFile - end ok");
            return success;
        }

        private static string IndentDoc(XmlDocument doc)
        {
            // The string writer is given Encoding.UTF8, and the XmlTextWriter emits indented,
            // line-broken output.
            StringWriterWithEncoding sw = new StringWriterWithEncoding(new StringBuilder(), Encoding.UTF8);
            XmlTextWriter tw = new XmlTextWriter(sw);
            tw.Formatting = Formatting.Indented;
            doc.Save(tw);
            return sw.ToString();
        }

        private static void LogBadXmlDoc(XmlDocument doc)
        {
            XmlElement el = doc.DocumentElement;
            if (el == null)
            {
                Logger.WriteError("LogBadXmlDoc - null root element");
                return;
            }

            LogBadXmlElement(el, "/");

        }

        /// <summary>
        /// Walks child elements depth first, building paths that leave out the root's name. For
        /// &lt;a&gt;&lt;b&gt;&lt;c/&gt;&lt;/b&gt;&lt;/a&gt;, b gets "/b/" and c gets "/b/c/". Only
        /// a null child node is logged, and that ends the walk at that level. Non-element children
        /// are skipped.
        /// </summary>
        private static void LogBadXmlElement(XmlElement el, string path)
        {
            foreach (var o in el.ChildNodes)
            {
                if (o == null)
                {
                    Logger.WriteError("LogBadXmlElement - null child node of {0}", path);
                    return;
                }
                var child = o as XmlElement;
                if (child != null)
                {
                    LogBadXmlElement(child, path + child.Name + "/");
                }
            }
        }

        // 2008/07/09 new: write file as image
        public bool TryWriteUserImage(string userName, Image img, string dir, string fname)
        {
            if (!string.IsNullOrEmpty(dir))
                fname = Path.Combine(dir, fname);
            return TryWriteUserImage(userName, img, fname);
        }

        /// <summary>
        /// The path comes from GetFilePathForWrite, and no folder is created. A missing parent
        /// folder makes Save throw, which gives false. An application-folder path throws
        /// AceException before the try block.
        /// </summary>
        public bool TryWriteUserImage(string userName, Image img, string fname)
        {
            string path = GetFilePathForWrite(userName, fname);
            if (String.IsNullOrEmpty(path))
                return false;

            try
            {
                // saving in the user's (appdata) folder
                img.Save(path);
                return true;
            }
            catch
            {
                return false;
            }
        }


        public bool TryWriteUserImage(string userName, Image img, ImageFormat format, string dir, string fname)
        {
            if (!string.IsNullOrEmpty(dir))
                fname = Path.Combine(dir, fname);
            return TryWriteUserImage(userName, img, format, fname);
        }

        /// <summary>
        /// Same rules as the overload without format, but the image is saved in the given format.
        /// </summary>
        public bool TryWriteUserImage(string userName, Image img, ImageFormat format, string fname)
        {
            string path = GetFilePathForWrite(userName, fname);
            if (String.IsNullOrEmpty(path))
                return false;

            try
            {
                // saving in the user's (appdata) folder
                img.Save(path, format);
                return true;
            }
            catch
            {
                return false;
            }
        }


        // 2007/05/31 :copy any file in oldfolder or ace-folder (ace always rules) to new .../[user]/dest folder
        public bool TryCopyFile(string userName, string fname, string dest)
        {
            if (!IsValidUserAppData())
                return false;

            string content = string.Empty;
            try
            {
                StreamReader sr = OpenFile(userName, fname);
                if (sr == null)
                    return false;
                try { content = sr.ReadToEnd(); }
                finally { sr.Close(); }
            }
            catch
            {
                return false;
            }

            AceTextStreamWriter writer = WriteUserFile(userName, dest);
            if (writer == null)
                return false;
            bool success = true;

            try
            {
                writer.Write(content);
            }
            catch
            {
                success = false;
            }

            try
            {
                writer.Close();
            }
            catch
            {
                success = false;
            }

            return success;
        }


        public void PrivCleanup()
        {
        }

        /// <summary>
        /// 2011/05/25 - create a folder. dir should be suitable for creating with appDataUser
        /// </summary>
        public string CreateUserFolder(string userName, string dir)
        {
            if (string.IsNullOrEmpty(dir))
                return null;
            if (!IsValidUserAppData())
                return null;

            userName = StripUser(userName);

            string folder = dir;
            if (Path.IsPathRooted(folder))
            {
                if (IsRootedSysPath(folder))
                    throw new AceException(string.Format("Create folder {0} is not allowed.", folder));
            }
            else
            {
                string root = UserAppData;
                if (!String.IsNullOrEmpty(userName))
                {
                    root = Path.Combine(UserAppData, GetUserNameRelFolder(userName));
                }
                folder = Path.Combine(root, dir);
            }

            if (!TryCreateDirectory(folder))
                return null;
            return folder;
        }

        /// <summary>
        /// An existing folder counts as success. Any creation exception is swallowed and gives
        /// false.
        /// </summary>
        private bool TryCreateDirectory(string dir)
        {
            if (string.IsNullOrEmpty(dir))
                return false;

            if (Directory.Exists(dir))
                return true;

            try
            {
                Directory.CreateDirectory(dir);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public string GetNewFileName(string userName, string fileName, string postfix)
        {
            if (!IsValidUserAppData())
                return null;

            string newPost = "-Copy";
            if (!string.IsNullOrEmpty(postfix))
                newPost = postfix;
            string fname = Path.GetFileNameWithoutExtension(fileName) + newPost;
            fname = Path.Combine(Path.GetDirectoryName(fileName), fname);
            fname = RenameAppToUser(userName, fname);
            // RenameAppToUser gives null when the mapped path would still lie in the application
            // folder.
            if (fname == null)
                return null;
            string extension = Path.GetExtension(fileName);
            string result = null;
            int i = 0;
            int max = 100;
            for (; i < max; i++)
            {
                result = string.Format("{0}{1}{2}", fname, (i == 0 ? "" : i.ToString()), extension);
                if (!File.Exists(result))
                    break;
            }
            // The loop leaves i equal to max only when all 100 names are taken.
            if (i >= max)
                throw new Exception(string.Format("Too many copies of {0}. delete old files", fileName));
            return result;
        }

        // should use over time when saving
        // maps files from ace to user if rooted by ace
        public string GetFileNameInUser(string userName, string fileName)
        {
            if (!IsValidUserAppData())
                return null;
            return RenameAppToUser(userName, fileName);
        }

        /// <summary>
        /// A relative name is placed under the per-user root, or UserAppData without a name. A
        /// rooted name has an AceAppData prefix swapped for that root; other rooted names pass
        /// through unchanged.
        /// </summary>
        private string RenameAppToUser(string userName, string fileName)
        {
            userName = StripUser(userName);

            // get user folder
            string userFolder = UserAppData;
            if (!String.IsNullOrEmpty(userName))
            {
                userFolder = Path.Combine(UserAppData, GetUserNameRelFolder(userName));
            }

            if (!Path.IsPathRooted(fileName))
                return Path.Combine(userFolder, fileName);

            // The AceAppData prefix is matched case-insensitively and swapped for the user folder;
            // the rest of the path stays as given. Example: AceAppData "C:\App\ApplicationData"
            // and "C:\App\ApplicationData\X.xml" become "<userFolder>\X.xml".
            string temp = IsRootedSysPath(fileName) ? userFolder + fileName.Substring(AceAppData.Length) : fileName;
            // Catches the case where the user folder itself lies inside AceAppData.
            if (IsRootedSysPath(temp))
                return null;
            return temp;
        }

        // returns files from both folders (overrides ace folder names)
        // or an empty list - not null
        public List<FileInfo> GetUserFiles(string userName, string dir)
        {
            return GetUserFiles(userName, false, dir, string.Empty);
        }

        public List<FileInfo> GetUserFiles(string userName, string dir, string searchPattern)
        {
            return GetUserFiles(userName, false, dir, searchPattern);
        }

        public List<FileInfo> GetUserFiles(string userName, string dir, string searchPattern, SearchOption searchOption)
        {
            return GetUserFiles(userName, false, dir, searchPattern, searchOption);
        }

        public List<FileInfo> GetUserFiles(string userName, bool write, string dir)
        {
            return GetUserFiles(userName, write, dir, string.Empty);
        }

        // 2011/02/22
        public List<FileInfo> GetUserFiles(string userName, bool write, string dir, string searchPattern)
        {
            return GetUserFiles(userName, write, dir, searchPattern, SearchOption.TopDirectoryOnly);
        }

        /// <summary>
        /// A rooted dir lists that folder alone. Otherwise the per-user, shared and application
        /// roots are merged, and a file name already seen in an earlier root hides later ones. With
        /// write, the application root is left out, and without user data the result is an empty
        /// list. Each root's list is sorted by creation time before the merge, so the merged list
        /// is not sorted as a whole.
        /// </summary>
        public List<FileInfo> GetUserFiles(string userName, bool write, string dir, string searchPattern, SearchOption searchOption)
        {

            if (Path.IsPathRooted(dir))
            {
                return GetFiles(dir, searchPattern, searchOption);
            }

            userName = StripUser(userName);

            bool useAppData = IsValidUserAppData();
            // The per-user root needs both user data and a name.
            bool useUserData = useAppData && !String.IsNullOrEmpty(userName);
            if (write)
            {
                if (!useAppData)
                    return new List<FileInfo>();
            }

            string userdataDir = null;
            if (useUserData)
            {
                userdataDir = Path.Combine(UserAppData, GetUserNameRelFolder(userName));
            }
            string userDir = UserAppData;
            string sysDir = AceAppData;

            if (!string.IsNullOrEmpty(dir))
            {
                if (useAppData)
                {
                    if (useUserData)
                    {
                        userdataDir = Path.Combine(userdataDir, dir);
                    }
                    userDir = Path.Combine(UserAppData, dir);
                }

                sysDir = Path.Combine(AceAppData, dir);
            }

            List<FileInfo> userFiles = null;

            List<FileInfo> sysFiles = null;
            List<FileInfo> userdataFiles = null;
            if (useAppData)
            {
                userFiles = GetFiles(userDir, searchPattern, searchOption);
                if (useUserData)
                {
                    userdataFiles = GetFiles(userdataDir, searchPattern, searchOption);
                    userFiles = GetCombinedFiles(userdataFiles, userFiles);
                }
            }

            // System files are read only for listings; a write listing never includes them.
            if (!write)
            {
                sysFiles = GetFiles(sysDir, searchPattern, searchOption);
            }

            if (useAppData)
            {
                if (write)
                    return userFiles;
            }
            else
            {
                if (!write)
                    return sysFiles;
            }
            return GetCombinedFiles(userFiles, sysFiles);
        }

        // 2011/02/25 - sorting files by creation date
        public class FileTimeComparer : IComparer<FileInfo>
        {
            /// <summary>
            /// Ascending creation time; a null FileInfo throws.
            /// </summary>
            public int Compare(FileInfo x, FileInfo y)
            {
                return x.CreationTime.CompareTo(y.CreationTime);
            }
        }

        // 2010/11/11
        public static List<FileInfo> GetFiles(string dir, string searchPattern, SearchOption searchOption)
        {
            List<FileInfo> fInfos = new List<FileInfo>();
            if (!Directory.Exists(dir))
              return fInfos;

            try {
                DirectoryInfo di = new DirectoryInfo (dir);
                FileInfo[] files;
                if (!string.IsNullOrEmpty (searchPattern)) {
                    files = di.GetFiles (searchPattern, searchOption);
                }
                else {
                    files = di.GetFiles ("*", searchOption);
                }
                fInfos.AddRange(files);
            }
            catch
              {
              // fail silently...
              return fInfos;
              }

            fInfos.Sort(new FileTimeComparer());
            return fInfos;
        }

        /// <summary>
        /// Keeps all of files1 in order, then appends each entry of files2 whose Name, compared
        /// case-sensitively, is not in files1. Example: [a.xml, b.xml] and [B.xml, a.xml, c.xml]
        /// give [a.xml, b.xml, B.xml, c.xml]. Duplicates within files2 are not removed. Neither
        /// list may be null.
        /// </summary>
        private static List<FileInfo> GetCombinedFiles(List<FileInfo> files1, List<FileInfo> files2)
        {
            List<FileInfo> result = files1.GetRange(0, files1.Count);
            HashSet<string> fileList = new HashSet<string>();
            for (int i = 0; i < files1.Count; i++)
            {
                if (!fileList.Contains(result[i].Name))
                {
                    fileList.Add(result[i].Name);
                }
            }
            for (int i = 0; i < files2.Count; i++)
            {
                if (!fileList.Contains(files2[i].Name))
                {
                    result.Add(files2[i]);
                }
            }
            return result;
        }

        // find a specific filename in the ApplicationData folder

        public string FindFile(string userName, string fname, string dir)
        {
            string result = FindUserFile(userName, fname, dir);
            if (string.IsNullOrEmpty(result))
            {
                string sysDir = AceAppData;
                if (!string.IsNullOrEmpty(dir))
                    sysDir = Path.Combine(sysDir, dir);
                result = FindFileInDir(fname, sysDir);
            }
            return result;
        }

        public string FindFile(string userName, string fname)
        {
            return FindFile(userName, fname, null);
        }

        /// <summary>
        /// Gives null without user data. With a name, dir is rewritten to Users\&lt;name&gt; or
        /// Users\&lt;name&gt;\dir. The search then runs through a call with no name, which searches
        /// UserAppData joined with that rewritten dir.
        /// </summary>
        public string FindUserFile(string userName, string fname, string dir)
        {
            // Without a user data folder there is no user file to find.
            if (!IsValidUserAppData())
                return null;

            userName = StripUser(userName);
            string result;

            if (!string.IsNullOrEmpty(userName))
            {
                dir = string.IsNullOrEmpty(dir) ? GetUserNameRelFolder(userName) : Path.Combine(GetUserNameRelFolder(userName), dir);
                result = FindUserFile(null, fname, dir);
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }
            }

            string userDir = UserAppData;
            if (!string.IsNullOrEmpty(dir))
                userDir = Path.Combine(userDir, dir);

            return FindFileInDir(fname, userDir);
        }

        public string FindUserFile(string userName, string fname)
        {
            return FindUserFile(userName, fname, "");
        }

        // 2011/02/21 - we only want subdirs (or the dir itself) from ace or user.
        // this supports a functionality that can also get subdirs of those subdirs.
        public string[] GetSubDirectories(string userName, string dir)
        {
            // this is only for subdirs of ace/culture
            if (string.IsNullOrEmpty(dir) || Path.IsPathRooted(dir))
                return null;

            userName = StripUser(userName);

            HashSet<string> dirsSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (IsValidUserAppData())
            {
                if (!string.IsNullOrEmpty(userName))
                {
                    string dataDir = Path.Combine(UserAppData, GetUserNameRelFolder(userName));
                    AddRelativeSubDirs(dirsSet, Path.Combine(dataDir, dir));
                }

                AddRelativeSubDirs(dirsSet, Path.Combine(UserAppData, dir));
            }
            AddRelativeSubDirs(dirsSet, Path.Combine(AceAppData, dir));

            String[] result = new String[dirsSet.Count];
            dirsSet.CopyTo(result, 0);
            return result;
        }

        private void AddRelativeSubDirs(HashSet<string> dirsSet, string fullPath)
        {
            if (!Directory.Exists(fullPath))
                return;

            string[] subDirs = Directory.GetDirectories(fullPath);

            string relativeSubDir;
            foreach (var subDir in subDirs)
            {
                // The bare folder name, as it stands on disk. The set ignores case, so the same
                // folder name coming from the per-user, shared and application roots counts once,
                // whatever its casing.
                relativeSubDir = Path.GetFileName(subDir);

                if (!dirsSet.Contains(relativeSubDir))
                    dirsSet.Add(relativeSubDir);
            }
        }


        // recursive search (allow to look for name in user's dir too)
        public static string FindFileInDir(string fileName, string baseDirectory)
        {
            if (!Directory.Exists(baseDirectory))
                return null;

            DirectoryInfo diInfo = new DirectoryInfo(baseDirectory);
            FileInfo[] files = diInfo.GetFiles(fileName, SearchOption.TopDirectoryOnly);
            if (files.Length > 0)
                return files[0].FullName;

            files = diInfo.GetFiles(fileName, SearchOption.AllDirectories);
            if (files.Length > 0)
                return files[0].FullName;

            return null;
        }

    }
}
