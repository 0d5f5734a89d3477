using System.Diagnostics;
using System.Drawing;

namespace Lanralin
{
    /// <summary>
    /// Shows messages for AceLogger; the library's caller hands it in as AceLogger.ExtMessenger.
    /// </summary>
    public interface IExtMessenger
    {
        void MessageBox(TraceEventType severeLevel, string header, string mesg, params object[] parms);
        void PopUpErrorMessage(TraceEventType severeLevel, string sender, string subject, string text, params object[] parms);
        void TrayIconSet(string id, Image image, string toolTip);
        void TrayIconRemove(string id);
    }
}
