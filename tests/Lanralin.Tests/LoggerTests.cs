/*
 * Checks Logger and AceLogger against a temporary log file named by a new GUID, which the
 * constructor sets as Logger.LogFileName. Dispose restores the old name, clears the messenger and
 * deletes the file. Lines() flushes before reading so buffered entries are on disk. Each entry is
 * expected on its own line, ending with the level name and the formatted message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Lanralin;
using Xunit;

public class LoggerTests : IDisposable
{
    readonly string m_Log = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
    /// <summary>
    /// Read when the field is initialised, before the constructor replaces it, so Dispose can put
    /// it back.
    /// </summary>
    readonly string m_OldLog = Logger.LogFileName;

    public LoggerTests() { Logger.LogFileName = m_Log; }

    public void Dispose()
    {
        Logger.LogFileName = m_OldLog;
        // ExtMessenger is static, so a messenger left set here would still receive calls from
        // later tests.
        AceLogger.ExtMessenger = null;
        File.Delete(m_Log);
    }

    string[] Lines() { Logger.Flush(); return File.ReadAllLines(m_Log); }

    [Fact]
    public void WritesEachLevelAsOneLine()
    {
        Logger.WriteVerbose("v {0}", 1);
        Logger.WriteInfo("i {0}", 2);
        Logger.WriteWarning("w {0}", 3);
        Logger.WriteError("e {0} {1}", 4, "x");
        // With no arguments the braces are written as given rather than treated as a placeholder.
        Logger.WriteCritical("c {braces}");
        var lines = Lines();
        Assert.Equal(5, lines.Length);
        Assert.EndsWith("Verbose v 1", lines[0]);
        Assert.EndsWith("Info i 2", lines[1]);
        Assert.EndsWith("Warning w 3", lines[2]);
        Assert.EndsWith("Error e 4 x", lines[3]);
        Assert.EndsWith("Critical c {braces}", lines[4]);
    }

    [Fact]
    public void WriteExceptionWritesTheException()
    {
        Logger.WriteException(new InvalidOperationException("boom"), "while testing");
        string text = string.Join("\n", Lines());
        Assert.Contains("Error while testing", text);
        Assert.Contains("InvalidOperationException: boom", text);
    }

    [Fact]
    public void CriticalErrorLogsAndThrows()
    {
        // By default WriteCriticalError throws an AceException with a CriticalError prefix;
        // passing true skips the throw. Both calls still log a Critical line.
        var ex = Assert.Throws<AceException>(() => AceLogger.WriteCriticalError("disk gone"));
        Assert.Equal("CriticalError: disk gone", ex.Message);
        AceLogger.WriteCriticalError("no throw", true);
        var lines = Lines();
        Assert.EndsWith("Critical disk gone", lines[0]);
        Assert.EndsWith("Critical no throw", lines[1]);
        using (new AceLogger()) { }
    }

    /// <summary>
    /// Records each call as one line built from its level, header or sender, subject and the first
    /// parameter only, so one assertion checks both order and arguments.
    /// </summary>
    class Messenger : IExtMessenger
    {
        public List<string> Calls = new List<string>();
        public void MessageBox(TraceEventType level, string header, string mesg, params object[] parms)
        { Calls.Add(string.Format("box {0} {1} " + mesg, level, header, parms[0])); }
        public void PopUpErrorMessage(TraceEventType level, string sender, string subject, string text, params object[] parms)
        { Calls.Add(string.Format("pop {0} {1} {2} " + text, level, sender, subject, parms[0])); }
        public void TrayIconSet(string id, Image image, string toolTip)
        { Calls.Add(string.Format("set {0} {1} {2}", id, image.Width, toolTip)); }
        public void TrayIconRemove(string id) { Calls.Add("remove " + id); }
    }

    [Fact]
    public void MessagesReachTheMessengerAndNothingHappensWithoutOne()
    {
        using (var img = new Bitmap(3, 2))
        {
            // With no messenger these calls must do nothing; formatting 'm {3}' with one argument
            // would throw, so no formatting may happen here.
            AceLogger.MessageBox(TraceEventType.Error, "h", "m {3}", 7);
            AceLogger.TrayIconSet("a", img, "tip");
            var messenger = new Messenger();
            AceLogger.ExtMessenger = messenger;
            // The messenger fills {0} and {1} itself, so {2} in the message picks up the first
            // parameter, 7.
            AceLogger.MessageBox(TraceEventType.Error, "h", "m {2}", 7);
            AceLogger.PopUpMessage(TraceEventType.Warning, "s", "subj", "t {3}", 8);
            AceLogger.TrayIconSet("a", img, "tip");
            AceLogger.TrayIconRemove("a");
            Assert.Equal(new[] { "box Error h m 7", "pop Warning s subj t 8", "set a 3 tip", "remove a" }, messenger.Calls);
        }
    }
}
