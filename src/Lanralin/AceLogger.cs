/*
 * Adds static hooks to the base logger that forward message boxes, pop-ups and tray-icon calls to
 * an optional external messenger, plus critical-error helpers. Every forwarding method does
 * nothing while no messenger is set.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;

namespace Lanralin
{
	/// <summary>
	/// This should become the main client logger for the Lanralin client applications.		
	/// </summary>
	public sealed class AceLogger : Logger, IDisposable
	{
        /// <summary>
        /// Write-only from outside: callers can install a messenger but cannot read it back.
        /// </summary>
        public static IExtMessenger ExtMessenger { private get; set; }
        public static void MessageBox(TraceEventType severeLevel, string header, string mesg, params object[] parms)
        {
            if(ExtMessenger != null)
                ExtMessenger.MessageBox(severeLevel, header, mesg, parms);
        }
        public static void PopUpMessage(TraceEventType severeLevel, string sender, string subject, string text, params object[] parms)
        {
            if(ExtMessenger != null)
                ExtMessenger.PopUpErrorMessage(severeLevel, sender, subject, text, parms);
        }
        public static void TrayIconSet(string id, Image image, string toolTip)
        {
            if (ExtMessenger != null)
                ExtMessenger.TrayIconSet(id, image, toolTip);
        }
        public static void TrayIconRemove(string id)
        {
            if (ExtMessenger != null)
                ExtMessenger.TrayIconRemove(id);
        }
		/// <summary>
		/// Logs first and then throws, so the message is recorded even if the exception is caught.
		/// </summary>
		public static void WriteCriticalError(string s)
		{
            WriteCritical(s);
            
            throw new AceException("CriticalError: " + s);
		}

        /// <summary>
        /// Logs the same critical message but, unlike the other overload, does not throw.
        /// </summary>
        public static void WriteCriticalError(string s, bool closeFile)
        {
            WriteCritical(s);
        }

        static string m_LogsDirPath;
        static string m_LogFileExtension;
        /// <summary>
        /// Runs once, when the type is first used, so these fields keep the LogFileName values from
        /// that moment.
        /// </summary>
        static AceLogger()
        {
            m_LogsDirPath = Path.GetDirectoryName(LogFileName);
            m_LogFileExtension = Path.GetExtension(LogFileName);
        }

        /// <summary>
        /// Flushes the shared static logger; no per-instance state is released.
        /// </summary>
        public void Dispose()
        {
            Logger.Flush();
        }

	}

}
