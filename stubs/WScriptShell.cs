// Stand-in for Windows' shell object (COM "WScript.Shell"), which can't be had here:
// Interaction.CreateObject finds this class by its ProgId. It has only what MakeShortcut calls;
// Save writes the shortcut's target, arguments and working folder, one a line, to its path.
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WScriptShell {
    public Shortcut CreateShortcut(string path) { return new Shortcut { Path = path }; }
}

public class Shortcut {
    public string Path, TargetPath, Arguments, WorkingDirectory;
    public void Save() { File.WriteAllLines(Path, new[] { TargetPath, Arguments, WorkingDirectory }); }
}
