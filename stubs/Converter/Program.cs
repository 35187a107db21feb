// Stand-in for the external converter program that CGalsaBex starts; the same program is copied as
// BunkspeedStarter.exe beside GalsaBex.dll. With no arguments it does its installer's part: it writes
// its own path as ExeFileName under HKCU\Software\AlnoNor\AlnoNor HTML From SolidWorks 2017. With
// arguments it appends its command line to <its own name>.log beside itself and prints it; it exits
// with 1 for -version (this converter reads JSON), otherwise with 0.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;

static class Program
{
    static int Main(string[] args)
    {
        string self = Assembly.GetExecutingAssembly().Location;
        if (args.Length == 0)
        {
            Registry.CurrentUser.CreateSubKey("Software\\AlnoNor\\AlnoNor HTML From SolidWorks 2017").SetValue("ExeFileName", self);
            Console.WriteLine("ExeFileName: " + self);
            return 0;
        }
        string commandLine = string.Join(" ", args.Select(arg => arg.Contains(' ') ? "\"" + arg + "\"" : arg));
        using (FileStream log = new FileStream(Path.ChangeExtension(self, ".log"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
        {
            // Converters started together take turns: each appends while it holds the lock.
            while (!TryLock(log))
                Thread.Sleep(10);
            log.Seek(0, SeekOrigin.End);
            byte[] line = Encoding.UTF8.GetBytes(commandLine + Environment.NewLine);
            log.Write(line, 0, line.Length);
        }
        Console.WriteLine(commandLine);
        return args[0] == "-version" ? 1 : 0;
    }

    static bool TryLock(FileStream log)
    {
        try
        {
            log.Lock(0, long.MaxValue);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }
}
