/*
 * Each test points the registry's install path at a fresh temporary folder and turns the five
 * debug switches on. It then runs an uninstaller's entry point through RunAnswering and checks
 * which files, folders and switches are left. The constructor saves the registry values it
 * overwrites, and Dispose puts them back and deletes the folder. Because xUnit builds a new
 * instance for each test, every test starts from the same layout. The DataFiles and ProgramFiles
 * arrays serve both to build the folder and to check it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DalroFen.Utils;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    // Runs the uninstallers from their entry points on an install folder of the test's own,
    // named in the registry as the installers leave it, and answers the confirmation box by
    // clicking its button, as a user would.
    public class UninstallerTests : IDisposable
    {
        /// <summary>
        /// A "Yes" run must remove these files, while ProgramFiles must survive every run shown
        /// here.
        /// </summary>
        private static readonly string[] DataFiles = { "acls.xml", "KEY.PFX", "log.txt", "work.tmp" };
        private static readonly string[] ProgramFiles = { "Encrypt Console Uninstall.exe", "DalroFen.Utils.dll", "readme.rtf" };

        private readonly string root;
        private readonly string installDir;
        private readonly string savedInstalledDirPath;
        private readonly bool[] savedSwitches;

        public UninstallerTests()
        {
            // The key is created only when it is missing, before the current values are read and
            // saved for Dispose.
            if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DalroFen") == null)
                CPRegistry.CreateDalroFenKey();
            savedInstalledDirPath = CPRegistry.InstalledDirPath;
            savedSwitches = ReadSwitches();

            // The "N" format gives 32 hex digits with no hyphens, so each instance gets a folder
            // of its own.
            root = Path.Combine(Path.GetTempPath(), "uninst-" + Guid.NewGuid().ToString("N"));
            installDir = Path.Combine(root, "install");
            // One call creates install, Config and old, and the nested acls.cpf gives the "Yes"
            // test a subfolder whose removal it can check.
            Directory.CreateDirectory(Path.Combine(installDir, "Config", "old"));
            File.WriteAllText(Path.Combine(installDir, "Config", "old", "acls.cpf"), "x");
            foreach (string name in DataFiles.Concat(ProgramFiles))
                File.WriteAllText(Path.Combine(installDir, name), name);
            // A file beside the install folder: the uninstallers must not reach it.
            File.WriteAllText(Path.Combine(root, "outside.xml"), "x");

            // The switches are set on so that the "Yes" test can see them reset to false and the
            // other tests can see them untouched.
            CPRegistry.InstalledDirPath = installDir + "\\";
            SetSwitches(true);
        }

        public void Dispose()
        {
            // The values are restored in the order ReadSwitches packs them, from index 0 (agent
            // service) to index 4 (Lens).
            CPRegistry.InstalledDirPath = savedInstalledDirPath;
            CPRegistry.IsAgentServiceDebugMode = savedSwitches[0];
            CPRegistry.IsCommonDebugMode = savedSwitches[1];
            CPRegistry.IsConsoleDebugMode = savedSwitches[2];
            CPRegistry.IsConsoleServiceDebugMode = savedSwitches[3];
            CPRegistry.IsLensDebugMode = savedSwitches[4];
            // The recursive delete also removes outside.xml and anything the uninstaller left
            // behind.
            Directory.Delete(root, true);
        }

        [Fact]
        public void KMUninstall_NoAnswer_IsTheDefaultAndLeavesEveryFile()
        {
            Exception error;
            string[] box = RunAnswering(typeof(Dalrofen.KMUninstallConsole.Program).Assembly, "No", out error);

            Assert.Null(error);
            // The focused button comes from ActiveControl, so "No" here shows that No is the box's
            // default.
            Assert.Equal(new[] { "Confirm", "No" }, box);
            foreach (string name in DataFiles.Concat(ProgramFiles))
                Assert.True(File.Exists(Path.Combine(installDir, name)), name);
            Assert.True(File.Exists(Path.Combine(installDir, "Config", "old", "acls.cpf")));
            Assert.Equal(new[] { true, true, true, true, true }, ReadSwitches());
        }

        [Fact]
        public void KMUninstall_YesAnswer_ResetsSwitchesAndRemovesDataFilesAndSubfolders()
        {
            Exception error;
            RunAnswering(typeof(Dalrofen.KMUninstallConsole.Program).Assembly, "Yes", out error);

            Assert.Null(error);
            foreach (string name in DataFiles)
                Assert.False(File.Exists(Path.Combine(installDir, name)), name);
            foreach (string name in ProgramFiles)
                Assert.True(File.Exists(Path.Combine(installDir, name)), name);
            // An empty list shows that Config was deleted together with the old folder inside it.
            Assert.Empty(Directory.GetDirectories(installDir));
            Assert.True(File.Exists(Path.Combine(root, "outside.xml")));
            Assert.Equal(new[] { false, false, false, false, false }, ReadSwitches());
        }

        [Fact]
        public void ServiceUninstall_StopsBeforeTheConfirmationWhenTheServiceCannotBeReached()
        {
            // The agent service is stopped through the Windows service controller, which this
            // host lacks: the run ends there, before the Lens is removed or anything is asked.
            Exception error;
            string[] box = RunAnswering(Assembly.Load("ServiceUninstall"), "Yes", out error);

            // A null result means no modal form appeared before the program threw.
            Assert.Null(box);
            Assert.NotNull(error);
            // The stack trace ties the failure to the service step rather than to any later step.
            Assert.Contains("ServiceController", error.StackTrace);
            foreach (string name in DataFiles.Concat(ProgramFiles))
                Assert.True(File.Exists(Path.Combine(installDir, name)), name);
            Assert.Equal(new[] { true, true, true, true, true }, ReadSwitches());
        }

        private static bool[] ReadSwitches()
        {
            return new[]
            {
                CPRegistry.IsAgentServiceDebugMode, CPRegistry.IsCommonDebugMode, CPRegistry.IsConsoleDebugMode,
                CPRegistry.IsConsoleServiceDebugMode, CPRegistry.IsLensDebugMode
            };
        }

        private static void SetSwitches(bool value)
        {
            CPRegistry.IsAgentServiceDebugMode = value;
            CPRegistry.IsCommonDebugMode = value;
            CPRegistry.IsConsoleDebugMode = value;
            CPRegistry.IsConsoleServiceDebugMode = value;
            CPRegistry.IsLensDebugMode = value;
        }

        // Starts the program's entry point on a UI thread and clicks the confirmation box's
        // button with the given text once it shows. Returns the box's caption and focused
        // (default) button, or null if none showed; error is what the program threw.
        private static string[] RunAnswering(Assembly program, string answer, out Exception error)
        {
            string[] shown = null;
            Exception thrown = null;
            var thread = new Thread(() =>
            {
                // This snapshot lets the cleanup at the end dispose only the forms the program
                // left open.
                Form[] before = Application.OpenForms.Cast<Form>().ToArray();
                // A Forms timer ticks through this thread's message loop, and a modal box runs
                // that loop, so the tick fires while the box waits for an answer; it polls every
                // 200 ms.
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (s, e) =>
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                    if (box == null)
                        return;
                    // The timer stops first, so a later tick cannot click a second time; if no
                    // button has the answer text, Single throws inside the tick.
                    timer.Stop();
                    shown = new[] { box.Text, box.ActiveControl.Text };
                    box.Controls.OfType<Button>().Single(b => b.Text == answer).PerformClick();
                };
                timer.Start();
                try
                {
                    // Reflection wraps anything Main throws in a TargetInvocationException, which
                    // is unwrapped below.
                    program.EntryPoint.Invoke(null, new object[] { new string[0] });
                }
                catch (TargetInvocationException ex)
                {
                    thrown = ex.InnerException;
                }
                timer.Dispose();
                foreach (Form left in Application.OpenForms.Cast<Form>().Except(before).ToArray())
                    left.Dispose();
            });
            // WinForms dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // If the box is never answered or the program hangs, this wait fails the test after 60
            // seconds.
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "the program did not end");
            // These fields are read only after Join, which makes the thread's writes visible here.
            error = thrown;
            return shown;
        }
    }
}
