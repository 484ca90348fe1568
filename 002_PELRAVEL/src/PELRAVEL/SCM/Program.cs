/*
 * Runs one instance of the hidden SCMII tray form: a later launch finds the running one through a
 * named mutex, posts it a registered message and exits. Before the form starts, a user.config that
 * the configuration system cannot read is deleted. The mutex is released once the message loop
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Windows;
using WPFOSD;

namespace PELRAVEL.SCM
{
    static class Program
    {
        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool SCMOnly;
            // Named mutex in the session-local namespace. SCMOnly is true only for the process
            // that created it.
            var mutex = new System.Threading.Mutex(true, "Local\\MSISCM", out SCMOnly);

            // A second launch only signals the existing instance and quits, so the tray icon and
            // the WMI subscription are set up once.
            if (!SCMOnly)
            {
                PostMessageToSCMShowWindow();
                return;
            }

            //Detect user.config error
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch (ConfigurationErrorsException Error)
            {
                string[] path = Error.Message.Split('(');
                string FilePath = path[1].Remove(path[1].Length - 1, 1);
                FilePath = FilePath.Remove(FilePath.IndexOf("user.config")) + "user.config";
                FileInfo fileInfo = new System.IO.FileInfo(FilePath);

                if (fileInfo.Exists)
                {
                    fileInfo.Delete();
                }
            }

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new SCMII());

            if (mutex != null)
            {
                mutex.ReleaseMutex();
            }
            
        }
        
        //Make SCM window show
        static void PostMessageToSCMShowWindow()
        {
            // Looks for the title "SCM", which SCMII sets as its Text; if no such window exists,
            // nothing is posted.
            IntPtr WHandle = NativeMethod.FindWindow(null, "SCM");
            if (WHandle != System.IntPtr.Zero)
            {
                int msg = NativeMethod.RegisterWindowMessage("ShowWindow");
                NativeMethod.PostMessage(WHandle.ToInt32(), msg, 0, 0);
            }
        }
    }
}
