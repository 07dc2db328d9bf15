// Stand-in for handleFile.exe, a helper installed beside the client: it unescapes its one argument
// and runs the command it holds, "start /b <program> <arguments>": the program is started, not waited for.
using System;
using System.Diagnostics;

static class handleFile
{
    static void Main(string[] args)
    {
        string strCmd = Uri.UnescapeDataString(args[0]);
        if (strCmd.StartsWith("start /b "))
        {
            strCmd = strCmd.Substring("start /b ".Length);
        }
        int iSpace = strCmd.IndexOf(' ');
        Process.Start(strCmd.Substring(0, iSpace), strCmd.Substring(iSpace + 1));
    }
}
