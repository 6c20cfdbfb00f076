/*
 * Stand-in for Windows' WScript.Shell shell object, which is outside this product and cannot be
 * activated by its ProgID under Mono. It holds only the members CreateShortcut uses. Save writes a
 * plain text shortcut file holding the three values it was given, one "Name=value" line each.
 */
using System.IO;

public class WScriptShell
{
    public WScriptShellShortcut CreateShortcut(string path)
    {
        return new WScriptShellShortcut(path);
    }
}

public class WScriptShellShortcut
{
    readonly string path;

    public WScriptShellShortcut(string path)
    {
        this.path = path;
    }

    public string TargetPath { get; set; }
    public string WorkingDirectory { get; set; }
    public string IconLocation { get; set; }

    public void Save()
    {
        // Windows always has a desktop folder; a home folder here may not, so the folder is made.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllText(path,
            "TargetPath=" + TargetPath + "\n" +
            "WorkingDirectory=" + WorkingDirectory + "\n" +
            "IconLocation=" + IconLocation + "\n");
    }
}
