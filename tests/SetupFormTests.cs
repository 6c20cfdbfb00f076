// Each test runs the program's own SetupForm on its own thread, drives its controls as a user
// would and checks what DoInstall leaves on disk and in the registry. HOME is a temporary folder
// (tests/run), so the Mono registry and the desktop folder are the tests' own.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Each test gets a fresh instance, so every test has its own temp folder and starts with no
/// desktop shortcut and no uninstall registry key.
/// </summary>
public class SetupFormTests : IDisposable
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SYLARIX_AI_IDE";
    /// <summary>
    /// SetupForm's controls are private fields, so the form is reached through reflection on the
    /// loaded setup assembly.
    /// </summary>
    static readonly Type FormType = Assembly.Load("SYLARIX-AI-IDE-Setup").GetType("ObbeRel.SetupForm");

    /// <summary>
    /// A GUID suffix keeps folders of separate runs from colliding.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "setup_test_" + Guid.NewGuid().ToString("N"));
    readonly string desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SYLARIX AI IDE.lnk");
    readonly string startLnk;

    public SetupFormTests()
    {
        Directory.CreateDirectory(temp);
        // SpecialFolder.Programs may be empty under Mono; the Start-menu folder then lies in the
        // current folder, which is the test's own.
        Environment.CurrentDirectory = temp;
        // GetFullPath turns a relative result (from an empty Programs folder) into a path under
        // temp, matching where the installer would resolve it.
        startLnk = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SYLARIX AI IDE", "SYLARIX AI IDE.lnk"));
        if (File.Exists(desktopLnk)) File.Delete(desktopLnk);
        // Passing false makes the delete a no-op when the key is absent.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
    }

    public void Dispose()
    {
        // The current directory is moved out of temp first, so the folder being deleted is not the
        // one in use.
        Environment.CurrentDirectory = Path.GetTempPath();
        Directory.Delete(temp, true);
    }

    /// <summary>
    /// Reads a private instance field of the form by name; a misspelt name makes GetField return
    /// null and the call fail.
    /// </summary>
    static T Field<T>(Form form, string name)
    {
        return (T)FormType.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
    }

    // Under Mono the awaits' continuations went to the first thread that ran a form,
    // so every form runs on this one thread, one after another.
    static readonly BlockingCollection<Action> UiQueue = StartUiThread();

    static BlockingCollection<Action> StartUiThread()
    {
        var queue = new BlockingCollection<Action>();
        // The thread runs queued actions for the whole test run; being a background thread, it
        // does not keep the process alive.
        var thread = new Thread(() => { foreach (Action act in queue.GetConsumingEnumerable()) act(); }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }

    /// <summary>
    /// Runs a new SetupForm until it closes; start runs once it is shown. An error box is closed,
    /// then the form too. Returns the form and whether an error box appeared.
    /// </summary>
    static Form Run(Action<Form> start, out bool errorShown)
    {
        // These locals are written on the UI thread and read here only after done is set.
        Form form = null;
        bool error = false;
        var done = new ManualResetEventSlim();
        UiQueue.Add(() => {
            form = (Form)Activator.CreateInstance(FormType);
            // Polls every 200 ms for a modal error box, which would otherwise block
            // Application.Run forever.
            var timer = new System.Windows.Forms.Timer() { Interval = 200 };
            timer.Tick += (s, e) => {
                foreach (Form open in Application.OpenForms) {
                    // The error box is closed first and the tick returns; the next tick, seeing
                    // error set, closes the main form.
                    if (open != form && open.Text == "Ошибка") { error = true; open.Close(); return; }
                }
                if (error) form.Close();
            };
            // Polling starts only once the form is visible, and start then drives it from the UI
            // thread.
            form.Shown += (s, e) => { timer.Start(); start(form); };
            Application.Run(form);
            timer.Dispose();
            done.Set();
        });
        // A hang fails the test after 60 s instead of blocking it.
        Assert.True(done.Wait(60000), "the form did not close");
        errorShown = error;
        return form;
    }

    /// <summary>
    /// One flag sets both shortcut boxes, so the checks can require both shortcuts or neither.
    /// </summary>
    static Form Install(string path, bool shortcuts, bool launch, out bool errorShown)
    {
        return Run(form => {
            Field<TextBox>(form, "pathBox").Text = path;
            Field<CheckBox>(form, "desktopChk").Checked = shortcuts;
            Field<CheckBox>(form, "startMenuChk").Checked = shortcuts;
            Field<CheckBox>(form, "launchChk").Checked = launch;
            Field<Button>(form, "installBtn").PerformClick();
        }, out errorShown);
    }

    /// <summary>
    /// Variant for cases expected to succeed: it fails the test if an error box appeared.
    /// </summary>
    static void Install(string path, bool shortcuts = false, bool launch = false)
    {
        bool error;
        Install(path, shortcuts, launch, out error);
        Assert.False(error, "the install showed an error");
    }

    [Fact]
    public void StartsWithDefaultFolderAndAllBoxesChecked()
    {
        string path = null;
        bool[] boxes = null;
        bool error;
        Run(form => {
            path = Field<TextBox>(form, "pathBox").Text;
            boxes = new[] { Field<CheckBox>(form, "desktopChk").Checked, Field<CheckBox>(form, "startMenuChk").Checked, Field<CheckBox>(form, "launchChk").Checked };
            form.Close();
        }, out error);
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SYLARIX-AI-IDE"), path);
        Assert.Equal(new[] { true, true, true }, boxes);
    }

    [Fact]
    public void CancelClosesTheForm()
    {
        bool error;
        Form form = Run(f => Field<Button>(f, "cancelBtn").PerformClick(), out error);
        // Closing a form shown by Application.Run disposes it, so IsDisposed shows Cancel really
        // closed it.
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void InstallUnpacksIntoTrimmedFolderAndOverwritesOnReinstall()
    {
        string dir = Path.Combine(temp, "app");
        string exe = Path.Combine(dir, "SYLARIX-AI-IDE.exe");
        // Padding around the path checks that the installer trims it.
        Install("  " + dir + "  ");
        byte[] unpacked = File.ReadAllBytes(exe);
        // An unpacked executable begins with the 'M' of its MZ header.
        Assert.Equal((byte)'M', unpacked[0]);
        // Corrupting the file, then reinstalling, checks that an existing file is replaced rather
        // than kept.
        File.WriteAllText(exe, "changed");
        Install(dir);
        Assert.Equal(unpacked, File.ReadAllBytes(exe));
    }

    [Fact]
    public void ShortcutsNameProgramFolderAndIconOnlyWhenChecked()
    {
        string dir = Path.Combine(temp, "app");
        Install(dir, shortcuts: true);
        string exe = Path.Combine(dir, "SYLARIX-AI-IDE.exe");
        // The shortcut file's lines follow the order Save writes; ",0" selects the first icon in
        // the exe.
        var expected = new[] { "TargetPath=" + exe, "WorkingDirectory=" + dir, "IconLocation=" + exe + ",0" };
        Assert.Equal(expected, File.ReadAllLines(desktopLnk));
        Assert.Equal(expected, File.ReadAllLines(startLnk));

        // Removing both shortcuts lets the unchecked reinstall prove it creates none.
        File.Delete(desktopLnk);
        File.Delete(startLnk);
        Install(dir);
        Assert.False(File.Exists(desktopLnk));
        Assert.False(File.Exists(startLnk));
    }

    [Fact]
    public void UninstallScriptRemovesOwnFolderButOnlyInstalledFilesFromAUsedOne()
    {
        // A '%' in the name checks escaping, since cmd expands %...% in batch files and needs it
        // doubled.
        string dir = Path.Combine(temp, "100% app");
        Install(dir);
        string script = File.ReadAllText(Path.Combine(dir, "Uninstall.bat"));
        Assert.EndsWith("& rmdir /S /Q \"" + dir.Replace("%", "%%") + "\"\"\r\n", script);

        // A folder that already holds a user file must not be removed wholesale.
        string used = Path.Combine(temp, "my tools");
        Directory.CreateDirectory(used);
        File.WriteAllText(Path.Combine(used, "notes.txt"), "mine");
        Install(used);
        script = File.ReadAllText(Path.Combine(used, "Uninstall.bat"));
        Assert.DoesNotContain("rmdir /S /Q \"" + used, script);
        Assert.DoesNotContain("notes.txt", script);
        Assert.Contains("del /F /Q \"" + Path.Combine(used, "SYLARIX-AI-IDE.exe") + "\"", script);
        // A plain rmdir without /S only removes the folder if it is empty, so notes.txt survives.
        Assert.EndsWith("& rmdir \"" + used + "\"\"\r\n", script);
    }

    [Fact]
    public void RegistryEntryHoldsTrimmedFolderAndQuotedUninstallString()
    {
        string dir = Path.Combine(temp, "my app");
        Install(" " + dir + " ");
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            Assert.Equal(dir, key.GetValue("InstallLocation"));
            // The path has a space, so the uninstall command must be quoted.
            Assert.Equal("\"" + Path.Combine(dir, "Uninstall.bat") + "\"", key.GetValue("UninstallString"));
            Assert.Equal(Path.Combine(dir, "SYLARIX-AI-IDE.exe"), key.GetValue("DisplayIcon"));
        }
    }

    [Fact]
    public void LaunchStartsInstalledProgramInItsFolderOnlyWhenChecked()
    {
        string off = Path.Combine(temp, "off");
        Install(off);
        string on = Path.Combine(temp, "on");
        Install(on, launch: true);

        string trace = Path.Combine(on, "launched.txt");
        // Waits up to 100 × 200 ms = 20 s for the launched program to write its process id.
        for (int i = 0; i < 100 && !File.Exists(trace); i++) Thread.Sleep(200);
        Assert.True(File.Exists(trace), "the installed program did not start in its folder");
        Thread.Sleep(500);
        // The started program is killed so its window does not outlive the test.
        Process.GetProcessById(int.Parse(File.ReadAllText(trace))).Kill();
        // The install without the launch box must not have started anything.
        Assert.False(File.Exists(Path.Combine(off, "launched.txt")));
    }

    [Fact]
    public void FailureShowsErrorEnablesButtonsAndSkipsLaterSteps()
    {
        // A file where a folder is expected makes creating the install folder fail.
        string blocker = Path.Combine(temp, "file");
        File.WriteAllText(blocker, "");
        bool error;
        Form form = Install(Path.Combine(blocker, "app"), true, false, out error);
        Assert.True(error, "no error box");
        Assert.True(Field<Button>(form, "installBtn").Enabled);
        Assert.True(Field<Button>(form, "cancelBtn").Enabled);
        // After the failure, neither shortcuts nor the registry entry may be written.
        Assert.False(File.Exists(desktopLnk));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
    }
}
