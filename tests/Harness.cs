using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The add-in and CGalsaBex share one singleton, the registry and the temp folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Harness
{
    public static readonly string Output = Path.GetDirectoryName(typeof(Harness).Assembly.Location);
    public static readonly string ConverterLog = Path.Combine(Output, "Converter.log");
    public static readonly string BunkspeedLog = Path.Combine(Output, "BunkspeedStarter.log");

    // The converter stand-in's installer step: it writes its path where SwAddin tells CGalsaBex to look.
    static Harness()
    {
        Process.Start(Path.Combine(Output, "Converter.exe")).WaitForExit();
    }

    public static void ClearLogs()
    {
        File.Delete(ConverterLog);
        File.Delete(BunkspeedLog);
    }

    /// <summary>Waits for the fire-and-forget converter to log each expected command line.</summary>
    public static string[] WaitForLog(string log, params string[] expected)
    {
        string[] lines = new string[0];
        for (int tries = 0; tries < 100 && expected.Except(lines).Any(); tries++)
        {
            Thread.Sleep(100);
            lines = File.Exists(log) ? File.ReadAllLines(log) : lines;
        }
        Assert.Empty(expected.Except(lines));
        return lines;
    }

    /// <summary>Runs the job, closing each message box it shows; returns their texts.</summary>
    public static List<string> MessageBoxes(Action job)
    {
        List<string> texts = new List<string>();
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            timer.Tick += (sender, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                {
                    texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Close();
                }
            };
            timer.Start();
            job();
        }
        return texts;
    }

    /// <summary>A fresh folder for a test's model files.</summary>
    public static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "welvator-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
