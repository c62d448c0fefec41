// Stand-in for the game: the real POWDER.exe can't be had here. It only writes the arguments it
// was started with to launched.txt in its working folder, so a run can see how it was started.
// The stand-in archive is remade from this folder with:
//   mcs -out:POWDER.exe POWDER.cs && echo placeholder > POWDER.pck
//   python3 -m zipfile -c ../downloads/client-windows-online.zip POWDER.exe POWDER.pck
// then the hashes and sizes in ../ReleaseInfo.cs are set anew.
using System.IO;

static class Powder {
    static void Main(string[] args) { File.WriteAllText("launched.txt", string.Join(" ", args)); }
}
