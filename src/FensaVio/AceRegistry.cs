/*
 * Reads and writes named values under a fixed application key in the current user's registry hive.
 * When a product name is given, the key is one level deeper. A missing key or value reads back as
 * null. A write opens the key for writing and creates it if it is absent.
 */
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
            string keyPath = RegistryAppKey;
            if(!string.IsNullOrEmpty(productName))
            {
                keyPath += @"\" + productName;
            }
            // Stays null when the value is missing, so a value that was never saved reads the same
            // as one that is empty of data.
            string val=null;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                if (key == null)
                    return null;
                object value = key.GetValue(regKey);
                if (value != null)
                    val = value.ToString();
            }
            return val;

        }
        public static void SaveToRegistry(string productName, string regKey, object regVal)
        {
            string keyPath = RegistryAppKey;
            if (!string.IsNullOrEmpty(productName))
            {
                keyPath += @"\" + productName;
            }
            RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath, true);
            if (key == null)
            {
                // CreateSubKey also builds any missing parent keys along the path.
                key = Registry.CurrentUser.CreateSubKey(keyPath);
                if (key == null)
                {
                    Logger.WriteError("Cannot write to registry {0}", keyPath);
                    return;
                }
            }
            key.SetValue(regKey, regVal);
            key.Close();
        }
    }
}
