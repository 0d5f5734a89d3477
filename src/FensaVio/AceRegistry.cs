using Lanralin;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FensaVio
{
    public class AceRegistry
    {
        private const string RegistryAppKey="SOFTWARE\\Solvelin";

        public static string GetFromRegistry(string productName,string regKey)
        {
            string KeyBase = RegistryAppKey;
            if(!string.IsNullOrEmpty(productName))
            {
                KeyBase += @"\" + productName;
            }
            string val=null;
            using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey(KeyBase))
            {
                if (regkey == null)
                    return null;
                object value = regkey.GetValue(regKey);
                if (value != null)
                    val = value.ToString();
            }
            return val;

        }
        public static void SaveToRegistry(string productName, string regKey, object regVal)
        {
            string KeyBase = RegistryAppKey;
            if (!string.IsNullOrEmpty(productName))
            {
                KeyBase += @"\" + productName;
            }
            RegistryKey regkey = Registry.CurrentUser.OpenSubKey(KeyBase, true);
            if (regkey == null)
            {
                regkey = Registry.CurrentUser.CreateSubKey(KeyBase);
                if (regkey == null)
                {
                    Logger.WriteError("Cannot write to registry {0}", KeyBase);
                    return;
                }
            }
            regkey.SetValue(regKey, regVal);
            regkey.Close();
        }
    }
}
