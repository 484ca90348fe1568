/*
 * Drives SCM inside the test process: RunningScm starts its Main on an STA thread and waits for
 * its tray icon. Key events are written to a file that the System.Management stub's watcher
 * follows, and setting dialogs are answered through their own controls. Marker scripts count how
 * many times a stored program was started. All tests share one event file, WMI_EVENTS, the
 * registry and Application.OpenForms, so parallel runs are turned off.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PELRAVEL.SCM;
using WPFOSD;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// SCM started as its Program.Main starts it, on a thread of its own, fed key events through
    /// the System.Management stand-in's event file; Dispose ends it through the tray menu's Exit.
    /// </summary>
    public sealed class RunningScm : IDisposable
    {
        /// <summary>
        /// One folder for each test process, so two runs at once never share an event file or a
        /// registry.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "scm-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string EventFile = Path.Combine(Folder, "events");
        /// <summary>
        /// SCM's main form. It lives on SCM's thread, so calls to it go through Ui.
        /// </summary>
        public readonly SCMII Form;
        private readonly Thread main;

        static RunningScm()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("WMI_EVENTS", EventFile);
        }

        public RunningScm(string P1ExecutePath = "", string P2ExecutePath = "")
        {
            main = StartMain(typeof(SCMII).Assembly.EntryPoint);
            // An SCMII left disposed by an earlier SCM in this process is skipped. The form counts
            // as ready only once its tray icon is shown.
            Form = WaitFor(() => Application.OpenForms.OfType<SCMII>().FirstOrDefault(f => !f.IsDisposed && NotifyIcon(f)?.Visible == true));
            // Set on SCM's thread once it is running, replacing whatever paths it started with.
            Ui(() => { Form.P1ExecutePath = P1ExecutePath; Form.P2ExecutePath = P2ExecutePath; });
        }

        // A program's Main, run on an STA thread of its own, as the program itself runs it.
        public static Thread StartMain(MethodInfo entryPoint, object[] args = null)
        {
            var main = new Thread(() => entryPoint.Invoke(null, args));
            // WinForms and OpenFileDialog need a single-threaded apartment.
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            return main;
        }

        /// <summary>
        /// Calls probe up to 200 times, 50 ms apart (200 × 50 ms = 10 s), and returns the first
        /// non-null result. Otherwise it throws TimeoutException.
        /// </summary>
        public static T WaitFor<T>(Func<T> probe) where T : class
        {
            for (int i = 0; i < 200; i++)
            {
                T found = null;
                try
                {
                    found = probe();
                }
                catch (InvalidOperationException)
                {
                    // Application.OpenForms changed while it was read: read it again.
                }
                if (found != null)
                {
                    return found;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("waited 10 s in vain");
        }

        /// <summary>
        /// True becomes the non-null "" that stops WaitFor; false becomes null, which makes it try
        /// again.
        /// </summary>
        public static void Until(Func<bool> condition) => WaitFor(() => condition() ? "" : null);

        /// <summary>
        /// True only if the thread ends within 10 000 ms.
        /// </summary>
        public static bool Ended(Thread thread) => thread.Join(10000);

        /// <summary>
        /// Key(367) appends "PELRAVEL_Event PELRAVELEvt=367". The watcher reads it within about 50
        /// ms, because its loop sleeps 50 ms when it finds nothing new.
        /// </summary>
        public void Key(int PELRAVELEvt) => File.AppendAllText(EventFile, "PELRAVEL_Event PELRAVELEvt=" + PELRAVELEvt + "\n");

        public void Ui(Action action) => Form.Invoke(action);

        /// <summary>
        /// Invoke blocks until the function has run on SCM's thread, then returns its result.
        /// </summary>
        public T Ui<T>(Func<T> function) => (T)Form.Invoke(function);

        /// <summary>
        /// GetField gives null for a name SCMII lacks, so a wrong name throws here.
        /// </summary>
        private static object Field(SCMII form, string name) => typeof(SCMII).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        public static NotifyIcon NotifyIcon(SCMII form) => (NotifyIcon)Field(form, "notifyIcon");

        /// <summary>
        /// Gives the item texts in menu order, read on SCM's thread.
        /// </summary>
        public string[] TrayMenu() => Ui(() => NotifyIcon(Form).ContextMenu.MenuItems.Cast<MenuItem>().Select(item => item.Text).ToArray());

        // Clicks a tray menu item later, as a user would, so that a dialog it opens does not block the test.
        public void ClickTrayMenu(string text) => Form.BeginInvoke(new Action(() => NotifyIcon(Form).ContextMenu.MenuItems.Cast<MenuItem>().Single(item => item.Text == text).PerformClick()));

        public static T OpenDialog<T>() where T : Form => WaitFor(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible));

        // Answers a setting dialog through its own controls: the path box, then OK or Cancel.
        public static string Answer(Form dialog, string path, string button)
        {
            // Returns the text the box showed before the change, so a test can check the stored
            // path that the dialog opened with. Single throws if the dialog has other than one
            // TextBox.
            return (string)dialog.Invoke(new Func<string>(() =>
            {
                TextBox box = dialog.Controls.OfType<TextBox>().Single();
                string shown = box.Text;
                box.Text = path;
                dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
                return shown;
            }));
        }

        // A program that leaves a mark (its own path + ".ran") each time it runs.
        public static string MarkingProgram(string name)
        {
            string path = Path.Combine(Folder, name);
            // A shell script that appends "ran" to its own path plus ".ran" each time it runs.
            // Runs counts those lines, and chmod makes the script executable.
            File.WriteAllText(path, "#!/bin/sh\necho ran >> \"$0.ran\"\n");
            Process.Start("chmod", "+x " + path).WaitForExit();
            // An old mark is removed, so the count starts at 0.
            File.Delete(path + ".ran");
            return path;
        }

        public static int Runs(string program) => File.Exists(program + ".ran") ? File.ReadAllLines(program + ".ran").Length : 0;


        public void Exit()
        {
            // A dialog's handler must have ended first: Exit is not clicked inside a dialog's message loop.
            Until(() => Ui(() => !(bool)Field(Form, "bool_P1Start") && !(bool)Field(Form, "bool_P2Start")));
            // The click is queued with BeginInvoke, and SCM's thread then has to end within 10 s.
            ClickTrayMenu("E&xit");
            Assert.True(Ended(main));
        }

        public void Dispose()
        {
            // A test that already called Exit leaves the thread ended, so Exit is not clicked
            // twice.
            if (main.IsAlive)
            {
                Exit();
            }
            // Frees Program's named mutex, so that the next SCM started here is the first again.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    public class ScmTests
    {
        [Fact]
        public void KeyP1StartsTheProgramStoredForP1()
        {
            string program = RunningScm.MarkingProgram("p1");
            using (var scm = new RunningScm(P1ExecutePath: program))
            {
                // With a path stored for P1, code 367 must start that program exactly once.
                scm.Key(367);
                RunningScm.Until(() => RunningScm.Runs(program) == 1);
            }
        }

        [Fact]
        public void KeyP2WithNoProgramOpensItsDialog_CancelStoresNothing_OkStoresThePath()
        {
            string program = RunningScm.MarkingProgram("p2");
            using (var scm = new RunningScm())
            {
                // With no P2 path stored, code 127 opens P2's dialog, and Cancel leaves the path
                // empty.
                scm.Key(127);
                RunningScm.Answer(RunningScm.OpenDialog<P2SettingWnd>(), program, "Cancel");
                Assert.Equal("", scm.Form.P2ExecutePath);

                // Code 0x17F opens the same dialog. It still shows "" because nothing was stored,
                // and OK stores the program.
                scm.Key(0x17F);
                Assert.Equal("", RunningScm.Answer(RunningScm.OpenDialog<P2SettingWnd>(), program, "OK"));
                // After the store, the tray menu lists only P2's setting and Exit.
                RunningScm.Until(() => scm.TrayMenu().SequenceEqual(new[] { "&P2 Setting", "E&xit" }));
                // Kept across restarts: read again from the user's settings file.
                var settings = (ApplicationSettingsBase)typeof(SCMII).Assembly.GetType("SCM.Properties.Settings").GetProperty("Default").GetValue(null);
                // Reload runs on SCM's thread, where the form reads its settings.
                scm.Ui(() => settings.Reload());
                Assert.Equal(program, scm.Form.P2ExecutePath);

                // Now that a path is stored, code 127 runs the program instead of opening the
                // dialog.
                scm.Key(127);
                RunningScm.Until(() => RunningScm.Runs(program) == 1);
            }
        }

        [Fact]
        public void TrayMenu_P1SettingShowsTheStoredPath_ExitEndsScm()
        {
            string program = RunningScm.MarkingProgram("p1");
            using (var scm = new RunningScm())
            {
                // With nothing stored, code 111 opens P1's dialog; OK stores the program and the
                // menu gains "&P1 Setting".
                scm.Key(111);
                RunningScm.Answer(RunningScm.OpenDialog<P1SettingWnd>(), program, "OK");
                RunningScm.Until(() => scm.TrayMenu().Contains("&P1 Setting"));

                scm.ClickTrayMenu("&P1 Setting");
                // The menu's dialog shows the stored path. Cancel, even after the box is cleared,
                // leaves that path as it was.
                Assert.Equal(program, RunningScm.Answer(RunningScm.OpenDialog<P1SettingWnd>(), "", "Cancel"));
                Assert.Equal(program, scm.Form.P1ExecutePath);

                scm.Exit();
            }
        }

        [Fact]
        public void MissingProgramAndUnknownCodesStartNothing()
        {
            string program = RunningScm.MarkingProgram("p2");
            using (var scm = new RunningScm(P1ExecutePath: Path.Combine(RunningScm.Folder, "missing"), P2ExecutePath: program))
            {
                // Code 111 with a P1 path to no file, code 112 and code 0x1FF must start nothing
                // and open no dialog, while code 127 runs P2's program.
                scm.Key(111);
                scm.Key(112);
                scm.Key(0x1FF);
                scm.Key(127);
                RunningScm.Until(() => RunningScm.Runs(program) == 1);
                // The 500 ms pause leaves room for a late second run, which the next assertion
                // would then catch.
                Thread.Sleep(500);
                Assert.Equal(1, RunningScm.Runs(program));
                Assert.Empty(Application.OpenForms.OfType<SettingWnd>());
            }
        }

        [Fact]
        public void UnreadableUserConfigIsDeletedAtStartAndOnResume()
        {
            // The file that ConfigurationManager reads for SCM: with no entry assembly, as in this test's
            // domain, Mono names it after the calling assembly.
            MethodInfo open = typeof(ConfigurationManager).GetMethod("OpenExeConfigurationInternal", BindingFlags.NonPublic | BindingFlags.Static);
            // Finds the path of SCM's user config file through a private Mono method, invoked by
            // reflection.
            string userConfig = ((Configuration)open.Invoke(null, new object[] { ConfigurationUserLevel.PerUserRoamingAndLocal, typeof(SCMII).Assembly, null })).FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(userConfig));
            // Content that cannot be read as XML.
            File.WriteAllText(userConfig, "unreadable <");
            using (var scm = new RunningScm())
            {
                // SCM deletes the file while it starts.
                Assert.False(File.Exists(userConfig));

                File.WriteAllText(userConfig, "unreadable <");
                MethodInfo wndProc = typeof(SCMII).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
                // Sends WM_POWERBROADCAST straight to the form's WndProc on SCM's thread, with the
                // given wParam.
                Action<int> powerBroadcast = wParam => scm.Ui(() => wndProc.Invoke(scm.Form, new object[] { Message.Create(scm.Form.Handle, 0x0218, (IntPtr)wParam, IntPtr.Zero) }));
                // wParam 0x0007 leaves the file in place, and wParam 0x0012 deletes it.
                powerBroadcast(0x0007);
                Assert.True(File.Exists(userConfig));
                powerBroadcast(0x0012);
                Assert.False(File.Exists(userConfig));
            }
        }

        [Fact]
        public void WithoutItsEventSourceScmCloses()
        {
            string events = Environment.GetEnvironmentVariable("WMI_EVENTS");
            // With WMI_EVENTS unset, the stub's Connect throws, and SCM's Main has to end within
            // 10 s.
            Environment.SetEnvironmentVariable("WMI_EVENTS", null);
            try
            {
                Assert.True(RunningScm.Ended(RunningScm.StartMain(typeof(SCMII).Assembly.EntryPoint)));
            }
            finally
            {
                // The variable is restored for the other tests. Collecting garbage then frees the
                // named mutex, as Dispose does.
                Environment.SetEnvironmentVariable("WMI_EVENTS", events);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
    }
}
