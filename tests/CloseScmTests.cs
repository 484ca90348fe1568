/*
 * Runs CloseSCM's Main in this process with -install and -remove, and checks what it leaves in a
 * registry that Mono keeps under the test folder. -remove can show a restart question, so Main
 * runs on a thread of its own, and Answer clicks a button on that question while it records what
 * CloseSCM prints. Setup state in the registry decides whether -remove touches the startup entry
 * and asks the question.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class CloseScmTests
    {
        private const string Service = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Micro Star SCM";
        private const string Startup = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string State = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State";

        /// <summary>
        /// Reading RunningScm.Folder runs RunningScm's static constructor first, which creates that
        /// folder and sets WMI_EVENTS.
        /// </summary>
        static CloseScmTests()
        {
            // Mono keeps the registry under this folder, away from the machine's.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(RunningScm.Folder, "registry"));
        }

        // CloseSCM's Main, run as the installer runs it, on a thread of its own: -remove may ask a question.
        private static Thread CloseScm(string argument) => RunningScm.StartMain(Assembly.Load("CloseSCM").EntryPoint, new object[] { new[] { argument } });

        // Answers the restart question and returns what CloseSCM printed meanwhile.
        private static string Answer(Thread closeScm, string answer)
        {
            // Output is captured only while the question is open. The finally block restores the
            // console even when WaitFor times out or the assertion fails.
            TextWriter console = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                // The question is the first visible form that holds a button with the answer's
                // text. WaitFor retries it every 50 ms for up to 10 s.
                Form question = RunningScm.WaitFor(() => Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Visible && f.Controls.OfType<Button>().Any(b => b.Text == answer)));
                // The form belongs to CloseSCM's thread, so the click runs there through Invoke.
                question.Invoke(new Action(() => question.Controls.OfType<Button>().Single(b => b.Text == answer).PerformClick()));
                Assert.True(RunningScm.Ended(closeScm));
            }
            finally
            {
                Console.SetOut(console);
            }
            return printed.ToString();
        }

        [Fact]
        public void InstallEndsScm_QuotesTheServiceImagePath_AndStartsScmWithWindows()
        {
            // A running SCM, named SCM as on Windows: Mono names a process after its runtime's file.
            string runtime = Path.Combine(RunningScm.Folder, "SCM");
            // Copying the running runtime's file as "SCM" gives the started process that name.
            File.Copy(Process.GetCurrentProcess().MainModule.FileName, runtime, true);
            Process scm = Process.Start(runtime, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SCM.exe"));
            Registry.SetValue(Service, "ImagePath", @"C:\Program Files\SCM\SCM Service.exe");

            // -install has to end within 10 s, and the SCM process it was started beside has to
            // have exited too.
            Assert.True(RunningScm.Ended(CloseScm("-install")));
            Assert.True(scm.WaitForExit(10000));
            File.Delete(runtime);
            Assert.Equal("\"C:\\Program Files\\SCM\\SCM Service.exe\"", Registry.GetValue(Service, "ImagePath", null));
            Assert.Equal(Application.StartupPath + @"\SCM.exe", Registry.GetValue(Startup, "SCM", null));

            // A second -install leaves the already quoted ImagePath as it is, with no second pair
            // of quotes.
            Assert.True(RunningScm.Ended(CloseScm("-install")));
            Assert.Equal("\"C:\\Program Files\\SCM\\SCM Service.exe\"", Registry.GetValue(Service, "ImagePath", null));
        }

        [Fact]
        public void RemoveTakesScmOutOfStartupOnlyOnceSetupIsComplete_AndRebootsOnYes()
        {
            Registry.SetValue(Startup, "SCM", "SCM.exe");
            Registry.SetValue(State, "ImageState", "IMAGE_STATE_UNDEPLOYABLE");
            // With setup not complete, -remove ends without any question and keeps the startup
            // entry.
            Assert.True(RunningScm.Ended(CloseScm("-remove")));
            Assert.Equal("SCM.exe", Registry.GetValue(Startup, "SCM", null));

            Registry.SetValue(State, "ImageState", "IMAGE_STATE_COMPLETE");
            // "No" prints nothing, but the startup entry is gone anyway.
            Assert.Equal("", Answer(CloseScm("-remove"), "No"));
            Assert.Null(Registry.GetValue(Startup, "SCM", null));

            // "Yes" reaches the stub's InvokeMethod with "Reboot", which prints the line checked
            // here.
            Assert.Contains("Reboot was asked for", Answer(CloseScm("-remove"), "Yes"));
        }
    }
}
