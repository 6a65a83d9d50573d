// Stand-in for the program that ProgramUpdater keeps current: when started, it appends its file version to started.log.
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace App
{
    class Program
    {
        static void Main()
        {
            File.AppendAllText("started.log", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion + "\n");
        }
    }
}
