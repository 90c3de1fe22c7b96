/*
 * Keeps saved logins in the auto-login file, one comma-separated record per line: the address, an
 * AutomaticLogin flag, then the user name and password encrypted with EncryptionHelper. SaveUser
 * puts the newest record first. AutomaticLogin acts only on that first line: it connects
 * UpperService.Current to the stored address and logs in with the decrypted credentials.
 * FirstUserData and AllUserData return the raw split fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Qualero.LineGene.Models;
using Qualero.LineGene.Commons.Log;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// 用户管理的帮助类
    /// </summary>
    public static class UserManagementHelper
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 自动登录
        /// 若用户设置了自动登录，则软件连接上位机后，按照记录的用户名及密码进行自动连接
        /// </summary>
        public static UserLoginResult AutomaticLogin(PlateType plateType)
        {
            string logFilePath = AppHelper.Config.GetAutoLoginFilePath();
            UserLoginResult loginResult = null;
            // A missing file is created empty and no login is tried; SaveUser relies on the file
            // existing, since it reads it before writing.
            if (!File.Exists(logFilePath))
            {
                File.WriteAllText(logFilePath,null);
                return null;
            }
                
            string[] UserData = File.ReadAllLines(logFilePath);
            if (UserData!=null&&UserData.Length!=0)
            {
                string[] strUser = UserData[0].Split(',');

                // Only the first record is checked. SaveUser writes a single space in this field
                // when automatic login is off.
                if (strUser[1] == "AutomaticLogin")
                {
                    try
                    {
                        if (UpperService.Current.IsConnected)
                        {

                            // A connection to another address is dropped, closed and, after a
                            // one-second pause, replaced; a connection to the same address is
                            // reused.
                            if (strUser[0] != UpperService.Current.ConnectedAddress.Address)
                            {
                                UpperService.Current.UserServProvider.DoDisconnect();
                                UpperService.Current.Close();
                                System.Threading.Thread.Sleep(1000);
                                UpperService.Current.Connect(InstrumentAddress.CreateTcpAddress(strUser[0]));
                            }
                        }
                        else
                        {
                            UpperService.Current.Connect(InstrumentAddress.CreateTcpAddress(strUser[0]));
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex.Message);
                        // Connection errors are logged. The message box is skipped when the
                        // program was started from the Metro UI or runs in pad simple mode, and no
                        // login is tried.
                        if (!AppHelper.IsStartupFromMetroUI && !AppHelper.IsPadSimpleMode)
                        {
                            MsgBoxHelper.MsgBox.ShowError(I18nHelper.GetMessage("FailedToConnectUpper", strUser[0]));
                        }
                        return null;
                    }

                    // Login runs only after a successful connection and passes the plate type's
                    // well count along with the decrypted credentials.
                    loginResult = UpperService.Current.UserServProvider.DoUserLogin(new UserInfo() { UserName = new EncryptionHelper().DecryptDES(strUser[2]), Password = new EncryptionHelper().DecryptDES(strUser[3]) }, plateType.WellCount);
                }

            }
            return loginResult;
        }

        //仅返回第一条登入记录
        public static string[] FirstUserData()
        {
            string logFilePath = AppHelper.Config.GetAutoLoginFilePath();
            if (!File.Exists(logFilePath))
                return null;
            string[] UserData = File.ReadAllLines(logFilePath);
            if (UserData != null && UserData.Length != 0)
                return UserData[0].Split(',');
            return null;
        }
        //返回已登入记录
        public static List<string[]> AllUserData()
        {
            // A missing or empty file yields null rather than an empty list, so callers must check
            // for null.
            string logFilePath = AppHelper.Config.GetAutoLoginFilePath();
            if (!File.Exists(logFilePath))
                return null;
            string[] UserData = File.ReadAllLines(logFilePath);
            List<string[]> list = new List<string[]>();
            if (UserData != null && UserData.Length != 0)
            {
                for (int i = 0; i < UserData.Length; i++)
                {
                    string[] strUser = UserData[i].Split(',');
                    list.Add(strUser);
                }
                return list;
            }
            return null;
        }


        /// <summary>
        /// The existing record for the same address is dropped and the new one is inserted at the
        /// top, so the next AutomaticLogin uses it. For example, saving with automatic login on
        /// writes addr,AutomaticLogin,enc(user),enc(password) as the first line. ReadAllLines
        /// throws if the file does not exist yet.
        /// </summary>
        public static void SaveUser(string addr, string userName, string password, bool automaticlogin)
        {
            string logFilePath = AppHelper.Config.GetAutoLoginFilePath();
            string[] UserData = File.ReadAllLines(logFilePath);
            List<string> lines = new List<string>(File.ReadAllLines(logFilePath));
            for (int i = 0; i < UserData.Length; i++)
            {
                string[] strUser = UserData[i].Split(',');
                if (strUser[0] == addr)
                {
                    lines.RemoveAt(i);
                    File.WriteAllLines(logFilePath, lines.ToArray());
                    
                }
            }

            string autoLogin = null;
            // Any value other than AutomaticLogin turns off the check in AutomaticLogin; a single
            // space is written for off.
            if (automaticlogin) autoLogin = "AutomaticLogin";else autoLogin = " ";
            
            string strLog = null;
            strLog = addr + "," + autoLogin + "," + new EncryptionHelper().EncryptDES(userName) + "," + new EncryptionHelper().EncryptDES(password);
            lines.Insert(0, strLog);

            StringBuilder sb = new StringBuilder();
            foreach (string line in lines)
                sb.AppendLine(line);
            File.WriteAllText(logFilePath, sb.ToString());
            
            
        }
    }
}
