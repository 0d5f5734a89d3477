/*
 * Writes text to a temporary file beside the target and, on Close, swaps it into the target path.
 * It can first archive the previous target under a timestamped name. Write goes straight to the
 * stream opened on the temp file. Close must be called for the target to change, because Dispose
 * only releases the stream and leaves the output in the temp file.
 */
using System;
using System.Text;
using System.IO;

namespace Lanralin
{
    public class AceTextStreamWriter : System.IDisposable
    {
        private System.IO.StreamWriter m_StreamWriter;
        public System.IO.StreamWriter StreamWriter { get { return m_StreamWriter; } }

        private string m_Fname;
        public string Fname { get { return m_Fname; } }

        private string m_TempFname;
        public string TempFname { get { return m_TempFname; } }

        private bool m_MoveToOld;
        public bool MoveToOld { get { return m_MoveToOld; } }

        private string m_OldPath;
        public string OldPath { get { return m_OldPath; } set { m_OldPath = value; } }

        public AceTextStreamWriter(string fname) : this(fname, false, null) { }
        public AceTextStreamWriter(string fname, bool moveToOld) : this(fname, moveToOld, null) { }
        public AceTextStreamWriter(string fname, bool moveToOld, Encoding encoding)
        {
            m_Fname = fname;
            m_MoveToOld = moveToOld;

            // The temp name is chosen before the stream opens, so the target is not touched until
            // Close.
            m_TempFname = GetTempFileName(m_Fname);

            if (encoding != null)
            {
                m_StreamWriter = new StreamWriter(m_TempFname, false, encoding);
            }
            else
            {
                m_StreamWriter = new StreamWriter(m_TempFname);
            }
        }

        public void Write(string content)
        {
            m_StreamWriter.Write(content);
        }

        public void Close()
        {
            if (m_StreamWriter == null)
                return;

            // The stream must be closed before the temp file can be moved.
            m_StreamWriter.Close();

            string oldMoveErr = "";
            if (System.IO.File.Exists(Fname) && MoveToOld)
            {
                // Archiving failures are held rather than thrown, so the new content still
                // replaces the target; the error is raised only after the swap.
                try
                {
                    string oldDir = OldPath;
                    // Without OldPath, the archive folder is an Old folder beside the target, or a
                    // relative Old folder when the target has no directory part.
                    if (string.IsNullOrEmpty(oldDir))
                    {
                        string dir = System.IO.Path.GetDirectoryName(Fname);
                        if (!string.IsNullOrEmpty(dir))
                        {
                            oldDir = Path.Combine(dir, "Old");
                        }
                        else
                        {
                            oldDir = "Old";
                        }

                    }


                    if (!System.IO.Directory.Exists(oldDir))
                    {
                        System.IO.Directory.CreateDirectory(oldDir);
                    }

                    string oldFname = System.IO.Path.Combine(oldDir, GetTimedFname(Fname));
                    // Timestamps have one-second resolution, so a second archive of the same file
                    // within the same second replaces the first.
                    if (System.IO.File.Exists(oldFname))
                        System.IO.File.Delete(oldFname);

                    System.IO.File.Move(Fname, oldFname);
                }
                catch (Exception err) { oldMoveErr = err.Message; }
            }

            // The target is still present when archiving is off or has failed, and File.Move does
            // not overwrite an existing file.
            if (System.IO.File.Exists(Fname))
                System.IO.File.Delete(Fname);

            System.IO.File.Move(TempFname, Fname);

            if (!string.IsNullOrEmpty(oldMoveErr))
            {
                throw new AceException(oldMoveErr);
            }
        }
        // generated a new filename with current timestamp
        public static string GetTimedFname(string fname)
        {
            // "report.txt" becomes "report", then the stamp, then ".txt", with no separator before
            // the stamp; any directory part is dropped.
            string tStamp = System.DateTime.Now.ToString("yyyy.MM.dd-HH.mm.ss");

            string ext = Path.GetExtension(fname);
            return String.Format("{0}{1}{2}",
                                 Path.GetFileNameWithoutExtension(Path.GetFileName(fname)),
                                 tStamp,
                                 ext);
        }

        // returns a non exsisting temp file name 
        public static string GetTempFileName(string fname)
        {
            string dir = System.IO.Path.GetDirectoryName(fname);

            string ext = ".tmpnew";
            // A fresh GUID makes a clash unlikely; numbered suffixes 1 to 99 are the fallback, so
            // "data<guid>.tmpnew" is tried first, then "data<guid>1.tmpnew".
            string baseName = System.IO.Path.GetFileNameWithoutExtension(fname) + System.Guid.NewGuid().ToString();
            string baseNameFname = System.IO.Path.Combine(dir, baseName);

            string nonExistingPath = "";
            int maxTries = 100;
            int i = 0;
            for (; i < maxTries; i++)
            {
                nonExistingPath = string.Format("{0}{1}{2}", baseNameFname, (i == 0 ? "" : i.ToString()), ext);
                if (!System.IO.File.Exists(nonExistingPath))
                    break;
            }
            // Reached only when all 100 candidate names exist.
            if (i >= maxTries)
                throw new System.Exception("AceTextStreamWriter: could not get temp file name");

            return nonExistingPath;
        }

        public void Dispose()
        {
            if (m_StreamWriter != null)
            {
                m_StreamWriter.Dispose();
            }
        }

    }

}
