/*
 * A Windows Forms wizard that copies a zip archive embedded in its own assembly into a per-user
 * folder, then adds shortcuts, an uninstall batch file and an entry in the current user's
 * Uninstall registry key. Main shows SetupForm. Clicking Install runs DoInstall, which reads the
 * form's text box and check boxes, unpacks the archive on a worker thread, then does the remaining
 * steps back on the UI thread. CreateShortcut is called once per checked shortcut option. On
 * success the form closes; on failure an error box appears and the buttons are enabled again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObbeRel
{
    static class Program
    {
        /// <summary>
        /// A single-threaded apartment is required for the COM shell object used by CreateShortcut
        /// and for FolderBrowserDialog.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before any window is created, so it comes before the form is
            // constructed.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }
    }

    /// <summary>
    /// The fields hold the controls that DoInstall reads and updates after the constructor has
    /// built them.
    /// </summary>
    class SetupForm : Form
    {
        TextBox pathBox;
        CheckBox desktopChk, startMenuChk, launchChk;
        ProgressBar progress;
        Label statusLbl;
        Button installBtn, cancelBtn;

        public SetupForm()
        {
            Text = "Установка SYLARIX AI IDE";
            Size = new Size(520, 340);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(15, 23, 42);
            ForeColor = Color.FromArgb(241, 245, 249);

            var title = new Label(){
                Text = "SYLARIX AI IDE — Мастер установки",
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Color.FromArgb(56, 189, 248),
                Location = new Point(24, 18),
                AutoSize = true
            };
            var sub = new Label(){
                Text = "Разработчик: SYLARIX (sylarix.example) • Windows 10/11 (x64)",
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(24, 46),
                AutoSize = true
            };
            var pathLbl = new Label(){
                Text = "Папка установки:",
                Font = new Font("Segoe UI", 9f),
                Location = new Point(24, 84),
                AutoSize = true
            };
            // The default is a "Programs" subfolder of the per-user local application data folder,
            // so no administrator rights are needed.
            pathBox = new TextBox(){
                Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SYLARIX-AI-IDE"),
                Location = new Point(24, 106),
                Size = new Size(375, 24)
            };
            var browse = new Button(){
                Text = "Обзор...",
                Location = new Point(406, 104),
                Size = new Size(82, 26),
                FlatStyle = FlatStyle.Flat
            };
            browse.Click += (s, e) => {
                // The dialog opens at the folder currently typed in the box, and the using block
                // disposes it after it closes.
                using (var d = new FolderBrowserDialog() { SelectedPath = pathBox.Text })
                {
                    if (d.ShowDialog() == DialogResult.OK) {
                        pathBox.Text = d.SelectedPath;
                    }
                }
            };

            desktopChk = new CheckBox(){Text = "Создать ярлык на Рабочем столе", Checked = true, Location = new Point(24, 144), AutoSize = true};
            startMenuChk = new CheckBox(){Text = "Добавить в меню Пуск", Checked = true, Location = new Point(24, 168), AutoSize = true};
            launchChk = new CheckBox(){Text = "Запустить SYLARIX AI IDE после установки", Checked = true, Location = new Point(24, 192), AutoSize = true};

            progress = new ProgressBar(){Location = new Point(24, 224), Size = new Size(464, 18), Style = ProgressBarStyle.Continuous};
            statusLbl = new Label(){Text = "Готово к установке", Location = new Point(24, 248), Size = new Size(464, 18), ForeColor = Color.FromArgb(148, 163, 184)};

            installBtn = new Button(){Text = "Установить", Location = new Point(290, 270), Size = new Size(105, 30), BackColor = Color.FromArgb(14, 165, 233), ForeColor = Color.White, FlatStyle = FlatStyle.Flat};
            cancelBtn = new Button(){Text = "Отмена", Location = new Point(402, 270), Size = new Size(86, 30), FlatStyle = FlatStyle.Flat};
            cancelBtn.Click += (s, e) => Close();
            // The title-bar close is refused too while an install runs and has not finished.
            FormClosing += (s, e) => { if (!cancelBtn.Enabled && progress.Value < 100) e.Cancel = true; };

            // The async lambda lets the click return at once, so the form keeps responding while
            // the files are unpacked.
            installBtn.Click += async (s, e) => await DoInstall();

            Controls.AddRange(new Control[] {
                title, sub, pathLbl, pathBox, browse,
                desktopChk, startMenuChk, launchChk,
                progress, statusLbl, installBtn, cancelBtn
            });
        }

        /// <summary>
        /// Runs the whole install in a fixed order: unpack, shortcuts, uninstall script, registry
        /// entry, optional launch. Any exception thrown by a step stops all later steps.
        /// </summary>
        async Task DoInstall()
        {
            // Both buttons stay disabled while the install runs, so a second click cannot start a
            // second install or close the form partway through (FormClosing checks Cancel).
            installBtn.Enabled = false;
            cancelBtn.Enabled = false;

            // Trimming removes stray spaces around a pasted path before it is used in every later
            // step.
            string targetDir = pathBox.Text.Trim();

            try {
                statusLbl.Text = "Распаковка файлов программы...";
                progress.Value = 15;

                // A folder that already holds files may hold the user's own ones.
                bool keepFolder = Directory.Exists(targetDir) && Directory.EnumerateFileSystemEntries(targetDir).Any();
                var installedFiles = new List<string>();

                // Awaiting Task.Run rethrows any exception from the worker on the UI thread, where
                // the catch below handles it.
                await Task.Run(() => {
                    Directory.CreateDirectory(targetDir);

                    // Extract embedded ZIP archive
                    string tempZip = Path.Combine(Path.GetTempPath(), "sylarix_payload_" + Guid.NewGuid().ToString("N") + ".zip");
                    try {
                        // The embedded resource is first written to a temporary file because
                        // ZipFile.OpenRead takes a file path rather than a stream.
                        using (var resStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
                        using (var fileStream = File.Create(tempZip)) {
                            resStream.CopyTo(fileStream);
                        }

                        using (ZipArchive archive = ZipFile.OpenRead(tempZip)) {
                            foreach (ZipArchiveEntry entry in archive.Entries) {
                                // GetFullPath resolves any ".." segments. For example, target
                                // C:\App with entry "..\x.dll" resolves to C:\x.dll. That path
                                // does not start with C:\App, so the entry is skipped.
                                string destPath = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));
                                if (!destPath.StartsWith(Path.GetFullPath(targetDir), StringComparison.OrdinalIgnoreCase)) continue;

                                // An entry with an empty Name is a folder entry whose FullName
                                // ends in a slash, so only the folder is created.
                                if (string.IsNullOrEmpty(entry.Name)) {
                                    Directory.CreateDirectory(destPath);
                                } else {
                                    Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                                    // Existing files are overwritten, so installing again into the
                                    // same folder replaces the earlier files.
                                    entry.ExtractToFile(destPath, true);
                                    installedFiles.Add(destPath);
                                }
                            }
                        }
                    } finally {
                        // The temporary archive is deleted whether or not extraction succeeds.
                        if (File.Exists(tempZip)) File.Delete(tempZip);
                    }
                });

                // After the await, execution is back on the UI thread, so the controls can be
                // updated directly.
                progress.Value = 80;
                statusLbl.Text = "Создание ярлыков и деинсталлятора...";

                // Shortcuts via WScript.Shell COM object
                string appExe = Path.Combine(targetDir, "SYLARIX-AI-IDE.exe");
                
                string desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SYLARIX AI IDE.lnk");
                if (desktopChk.Checked)
                {
                    CreateShortcut(desktopLnk, appExe, targetDir);
                }

                if (startMenuChk.Checked)
                {
                    string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SYLARIX AI IDE");
                    // The shortcut goes into its own subfolder of the Start menu, which is created
                    // first.
                    Directory.CreateDirectory(startMenuDir);
                    string startLnk = Path.Combine(startMenuDir, "SYLARIX AI IDE.lnk");
                    CreateShortcut(startLnk, appExe, targetDir);
                }

                // Create uninstall script
                string uninstPath = Path.Combine(targetDir, "Uninstall.bat");
                // In a folder that held files before the install, the script deletes only the
                // unpacked files, the folders they leave empty and itself, not the whole folder.
                string removeInstalled = "";
                string removeFolder = "rmdir /S /Q " + CmdPath(targetDir);
                if (keepFolder) {
                    int targetLength = Path.GetFullPath(targetDir).Length;
                    var folders = new HashSet<string>();
                    foreach (string file in installedFiles) {
                        removeInstalled += "del /F /Q " + CmdPath(file) + " >nul 2>&1\r\n";
                        for (string d = Path.GetDirectoryName(file); d.Length > targetLength; d = Path.GetDirectoryName(d)) folders.Add(d);
                    }
                    foreach (string d in folders.OrderByDescending(d => d.Length)) removeInstalled += "rmdir " + CmdPath(d) + " >nul 2>&1\r\n";
                    removeFolder = "del /F /Q " + CmdPath(uninstPath) + " & rmdir " + CmdPath(targetDir);
                }
                // The script stops the running program, deletes the registry key and the
                // shortcuts, and then starts a separate cmd. That cmd waits two seconds before
                // deleting the install folder, which also holds the script itself. Percent signs
                // in the path are doubled so that cmd does not read them as variable references.
                // cmd /c drops only the outer quotes, so the folder keeps its own single quotes.
                File.WriteAllText(uninstPath,
                    "@echo off\r\n" +
                    "taskkill /F /IM SYLARIX-AI-IDE.exe >nul 2>&1\r\n" +
                    "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\SYLARIX_AI_IDE\" /f >nul 2>&1\r\n" +
                    "del " + CmdPath(desktopLnk) + " >nul 2>&1\r\n" +
                    "rmdir /S /Q \"%APPDATA%\\Microsoft\\Windows\\Start Menu\\Programs\\SYLARIX AI IDE\" >nul 2>&1\r\n" +
                    removeInstalled +
                    "start \"\" cmd /c \"timeout /t 2 >nul & " + removeFolder + "\"\r\n");

                // Register HKCU Uninstall key
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SYLARIX_AI_IDE"))
                {
                    // Windows reads these values to list the product under installed programs.
                    // CreateSubKey opens the key if it already exists, so a reinstall overwrites
                    // the values.
                    key.SetValue("DisplayName", "SYLARIX AI IDE");
                    key.SetValue("Publisher", "SYLARIX (ИП Петров П.П.)");
                    key.SetValue("DisplayVersion", "1.0.0");
                    key.SetValue("InstallLocation", targetDir);
                    // The path is quoted so that an install folder containing spaces still runs as
                    // a single command.
                    key.SetValue("UninstallString", "\"" + uninstPath + "\"");
                    key.SetValue("DisplayIcon", appExe);
                }

                progress.Value = 100;
                statusLbl.Text = "Установка успешно завершена!";

                // The program is started only if the archive actually contained the expected
                // executable.
                if (launchChk.Checked && File.Exists(appExe))
                {
                    Process.Start(new ProcessStartInfo(appExe) { WorkingDirectory = targetDir });
                }

                // Closing the only form ends Application.Run and so ends the setup process.
                Close();
            } catch (Exception ex) {
                // Only the message is shown. Steps already done before the failure, such as
                // extracted files, are left in place.
                MessageBox.Show("Ошибка установки: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                installBtn.Enabled = true;
                cancelBtn.Enabled = true;
            }
        }

        static void CreateShortcut(string lnkPath, string targetPath, string workDir)
        {
            // WScript.Shell is created through its ProgID and used through dynamic, so no interop
            // assembly is needed and member calls are resolved at run time.
            // Where ProgID activation is not available (Mono), the stand-in from stubs/ is used.
            dynamic shell;
            try {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                shell = Activator.CreateInstance(t);
            } catch (NotImplementedException) {
                shell = new WScriptShell();
            }
            dynamic shortcut = shell.CreateShortcut(lnkPath);
            shortcut.TargetPath = targetPath;
            shortcut.WorkingDirectory = workDir;
            // The ",0" suffix selects the first icon resource inside the target executable.
            shortcut.IconLocation = targetPath + ",0";
            shortcut.Save();
        }

        // Quotes a path for Uninstall.bat, with its percent signs doubled.
        static string CmdPath(string path)
        {
            return "\"" + path.Replace("%", "%%") + "\"";
        }
    }
}
