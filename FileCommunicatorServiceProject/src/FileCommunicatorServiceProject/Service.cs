/*
 * Hosts the file server as a Windows service. On start it reads the port, the share list and up to
 * 100 login entries from app settings and builds the FileServer. On stop or shutdown it disposes
 * that server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Configuration;

namespace Valsanex.FileCommunicator
{
    public partial class Service : ServiceBase
    {
        FileServer mFileServer;

        public Service()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            var strPort = ConfigurationManager.AppSettings["Port"];
            var strSharedDir = ConfigurationManager.AppSettings["SharedDir"];

            var userInfoDict = new Dictionary<string, FileServer.UserInfo>();
            // Reads AuthUserPassword1 through AuthUserPassword100. Blank or missing keys are
            // skipped and do not end the scan.
            for(int nIdx = 1; nIdx <= 100; nIdx++)
            {
                var strAuthUserPassword = ConfigurationManager.AppSettings["AuthUserPassword" + nIdx];
                if (!string.IsNullOrEmpty(strAuthUserPassword))
                {
                    // UserID:readonly/Password
                    var nSepIdx2 = strAuthUserPassword.IndexOf("/");
                    // Needs a '/' that is neither the first nor the last character. For example,
                    // "ann:readonly/pw" gives user ann, read-only, password pw. Text after ':'
                    // other than "readonly", in any letter case, leaves the user writable.
                    if (nSepIdx2 >= 1 && nSepIdx2 != strAuthUserPassword.Length - 1)
                    {
                        var strUserID = strAuthUserPassword.Substring(0, nSepIdx2);
                        var isReadOnly = false;
                        if (strUserID.Contains(":"))
                        {
                            var strTemp = strUserID.Split(':');
                            strUserID = strTemp[0];
                            isReadOnly = strTemp[1].ToLower() == "readonly";
                        }
                        var strPassword = strAuthUserPassword.Substring(nSepIdx2 + 1);

                        // Dictionary.Add throws on a repeated user id, so a duplicate entry makes
                        // OnStart fail.
                        userInfoDict.Add(strUserID, new FileServer.UserInfo() { Password = strPassword, IsReadOnly = isReadOnly});
                    }
                }
            }

            var shareNames = new List<string>();
            var shareDirs = new List<string>();
            // SharedDir lists shares separated by ';', each as "name|dir" or just "dir". For
            // example, "Docs|D:\docs;E:\x" gives the names Docs and null, and FileServer turns the
            // null into "Sub1".
            foreach (var strSharedEntity in strSharedDir.Split(';'))
            {
                int nSepIdx = strSharedEntity.IndexOf("|");
                if (nSepIdx >= 0)
                {
                    shareNames.Add(strSharedEntity.Substring(0, nSepIdx));
                    shareDirs.Add(strSharedEntity.Substring(nSepIdx + 1));
                }
                else
                {
                    shareNames.Add(null);
                    shareDirs.Add(strSharedEntity);
                }
            }
            mFileServer = new FileServer(Convert.ToInt32(strPort), shareNames.ToArray(), shareDirs.ToArray(), userInfoDict);
        }

        protected override void OnStop()
        {
            if (mFileServer != null)
            {
                mFileServer.Dispose();
                mFileServer = null;
            }
        }

        /// <summary>
        /// A system shutdown takes the same path as a service stop.
        /// </summary>
        protected override void OnShutdown()
        {
            OnStop();
        }
    }
}
