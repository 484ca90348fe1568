/*
 * Stops every running process named SCM whenever an argument is given, then acts on the first
 * argument. With "-install" it wraps the service's registered ImagePath in double quotes and
 * registers SCM.exe from the startup folder to run at logon for all users. With "-remove", only
 * once Windows setup reports a completed image, it deletes that logon entry and offers an
 * immediate reboot through WMI. Any exception ends the program silently.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.Management;
using System.Windows.Forms;
namespace CloseSCM
{
    class Program
    {
        static void Main(string[] args)
        {
            // Every failure, including registry access denied without elevation, lands in the
            // empty catch below, so the caller gets no message.
            try
            {
                // With no arguments the program exits without touching processes or the registry.
                if (args.Length > 0)
                {
                    //close program
                    // A process that ends meanwhile (under Mono, CloseMainWindow already ends it) is passed over.
                    foreach (Process proc in Process.GetProcesses()) { try { if (proc.ProcessName == "SCM") { proc.CloseMainWindow(); proc.Kill(); } } catch { } }
                    if (args[0] == "-install")
                    {
                        //fix service
                        if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Micro Star SCM", "ImagePath", null) != null)
                        {
                            var imagePath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Micro Star SCM", "ImagePath", null).ToString();
                            // Quotes are added to each end independently, e.g. C:\x\svc.exe
                            // becomes "C:\x\svc.exe", and an already quoted path is left
                            // unchanged; an empty value makes Substring throw, ending the run
                            // before the startup entry is written.
                            if (imagePath.Substring(0, 1) != "\"")
                            {
                                imagePath = "\"" + imagePath;
                            }
                            if (imagePath.Substring(imagePath.Length - 1, 1) != "\"")
                            {
                                imagePath += "\"";
                            }
                            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Micro Star SCM", "ImagePath", imagePath, RegistryValueKind.String);
                        }

                        //add startup
                        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "SCM", Application.StartupPath + @"\SCM.exe", RegistryValueKind.String);
                    }
                    else if (args[0] == "-remove" && Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State", "ImageState", "").ToString() == "IMAGE_STATE_COMPLETE")
                    {
                        //remove startup
                        if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "SCM", null) != null)
                        {
                            string keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
                            // Opened writable, because DeleteValue needs write access to the key.
                            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, true))
                            {
                                if (key != null)
                                {
                                    key.DeleteValue("SCM");
                                }
                            }
                        }

                        //ask restart
                        if (MessageBox.Show("You must restart your system for configuration." + Environment.NewLine + "Click Yes to restart now or No if you plan to manually restart later.", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                        {
                            using (ManagementClass MC = new ManagementClass("Win32_OperatingSystem"))
                            {
                                // Reboot through WMI needs the shutdown privilege enabled on the
                                // connection.
                                MC.Scope.Options.EnablePrivileges = true;
                                // Reboot is invoked on each operating system instance the class
                                // returns.
                                foreach (ManagementObject MO in MC.GetInstances())
                                {
                                    MO.InvokeMethod("Reboot", null, null);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {

            }
        }
    }
}
