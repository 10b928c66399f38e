/*
 * Holds a cloud URL, user name, password and Windows-authentication flag, and converts them to and
 * from a Connection. ExportConnection writes the four values into AditionalInfo, and
 * LoadFromConnection reads them back. A connection it exports therefore loads back to the same
 * values.
 */
using System;
using System.Text;
using System.Windows.Forms;
using QUADATO.Harness.Core.Constants;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Interfaces;


namespace QUADATO.Harness.StdProviders.Cloud
{
    public class CloudSettings : UserControl, ILibrarySystemSettings
    {
        public Connection ExportConnection()
        {
            // Creates a connection description from the current settings
            Connection cn = new Connection("QUADATO.Harness.StdProviders.dll", "LibrarySystem.Cloud.Internal")
            {
                Description = CloudUrl,
                FileName = (CloudUrl ?? string.Empty)
                    .Replace('/', '_')
                    .Replace('\\', '_')
                    .Replace('?', '_')
                    .Replace('*', '_')
            };
            cn.AditionalInfo[AdditionalInfoKeys.CloudUrl] = CloudUrl;
            cn.AditionalInfo[AdditionalInfoKeys.UserName] = UserName;
            cn.AditionalInfo[AdditionalInfoKeys.Password] = Password;
            cn.AditionalInfo[AdditionalInfoKeys.WinAuthentification] = WinAuthentification;
            return cn;
        }

        public void LoadFromConnection(Connection cn)
        {
            if (cn.AditionalInfo[AdditionalInfoKeys.CloudUrl] != null)
            {
                CloudUrl = cn.AditionalInfo[AdditionalInfoKeys.CloudUrl].ToString();
            }
            if (cn.AditionalInfo[AdditionalInfoKeys.UserName] != null)
            {
                UserName = cn.AditionalInfo[AdditionalInfoKeys.UserName].ToString();
            }
            if (cn.AditionalInfo[AdditionalInfoKeys.Password] != null)
            {
                Password = cn.AditionalInfo[AdditionalInfoKeys.Password].ToString();
            }
            if (cn.AditionalInfo.ContainsKey(AdditionalInfoKeys.WinAuthentification))
            {
                // Convert.ToBoolean accepts a stored bool or a string such as True, and a null
                // value gives false.
                WinAuthentification = Convert.ToBoolean(cn.AditionalInfo[AdditionalInfoKeys.WinAuthentification]);
            }
        }

        /// <summary>
        /// Accepts every state and adds nothing to msg.
        /// </summary>
        public bool ValidateData(StringBuilder msg)
        {
            return true;
        }

        public bool AllowCreateNew { get; set; }
        public bool AllowOpen { get; set; }
        public bool ReadOnly { get; set; }
        
        private string CloudUrl { get; set; }
        private string UserName { get; set; }
        private string Password { get; set; }

        private bool WinAuthentification { get; set; }
    }
}
