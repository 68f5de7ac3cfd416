// Stand-in for dcuhelper.exe, the maker's update helper, which can't be had here. PaperSourceExplorer starts it
// from Help > Check for Updates... and quits. It reads PaperSourceExplorer.dcupdate in its working folder, says
// that it was started and what that file names, and ends: no update server, no download.
using System;
using System.IO;

class dcuhelper
{
    static void Main()
    {
        Console.WriteLine("dcuhelper (stand-in) started in " + Environment.CurrentDirectory);
        Console.WriteLine("PaperSourceExplorer.dcupdate names: " + File.ReadAllText("PaperSourceExplorer.dcupdate").Trim());
    }
}
