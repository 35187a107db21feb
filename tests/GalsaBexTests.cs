using System.IO;
using GalsaBex;
using Microsoft.Win32;
using Xunit;

public class GalsaBexTests
{
    const string ConverterKey = "Software\\AlnoNor\\AlnoNor HTML From SolidWorks 2017";
    readonly CGalsaBex galsaBex = CGalsaBex.getInstance();

    public GalsaBexTests()
    {
        Harness.ClearLogs();
        // xUnit makes a new instance for each test, so this runs before every test and puts back
        // the converter's key, which some tests change.
        galsaBex.SetRegistryKeyLocation(ConverterKey, "ExeFileName");
    }

    [Fact]
    public void CommandsWithoutFileStartConverterWithTheirSwitch()
    {
        galsaBex.CallHelp();
        galsaBex.CallAbout();
        galsaBex.CallEmbedPdf();
        galsaBex.CallMergePdf();
        galsaBex.CallPdfSettings();
        galsaBex.CallHTMLSettings();
        galsaBex.CalliPadSettings();
        galsaBex.CallRegister();
        // CallHelp with no argument passes "-help offline".
        Harness.WaitForLog(Harness.ConverterLog, "-help offline", "-about", "-pdfembed", "-pdfmerge", "-pdfTemplate", "-htmlSettings", "-ipadSettings", "-register");
    }

    [Fact]
    public void NothingStartsWithoutConfiguredConverter()
    {
        galsaBex.SetRegistryKeyLocation("Software\\WelvaTorTests\\Missing", "ExeFileName");
        galsaBex.CallHelp("unconfigured");
        // With no converter configured, supportsJSon gives false.
        Assert.False(galsaBex.supportsJSon());

        galsaBex.SetRegistryKeyLocation(ConverterKey, "ExeFileName");
        galsaBex.CallHelp("configured");
        // The unconfigured call left no line in the log.
        Assert.DoesNotContain("-help unconfigured", Harness.WaitForLog(Harness.ConverterLog, "-help configured"));
    }

    [Fact]
    public void ConverterPathIsReadFromCurrentUserBeforeLocalMachine()
    {
        const string testKey = "Software\\WelvaTorTests\\Converter";
        galsaBex.SetRegistryKeyLocation(testKey, "ExeFileName");
        try
        {
            // With the value only under LocalMachine, the starter's copy of the program runs and
            // writes to its own log. Once CurrentUser has a value, that one wins.
            Registry.LocalMachine.CreateSubKey(testKey).SetValue("ExeFileName", Path.Combine(Harness.Output, "BunkspeedStarter.exe"));
            galsaBex.CallHelp("machine");
            Harness.WaitForLog(Harness.BunkspeedLog, "-help machine");

            Registry.CurrentUser.CreateSubKey(testKey).SetValue("ExeFileName", Path.Combine(Harness.Output, "Converter.exe"));
            galsaBex.CallHelp("user");
            Harness.WaitForLog(Harness.ConverterLog, "-help user");
        }
        finally
        {
            // false lets the cleanup pass when a key was never created.
            Registry.LocalMachine.DeleteSubKeyTree("Software\\WelvaTorTests", false);
            Registry.CurrentUser.DeleteSubKeyTree("Software\\WelvaTorTests", false);
        }
    }

    [Fact]
    public void FileCommandsQuoteThePathOnce()
    {
        const string file = "/tmp/a b.x", quoted = "\"/tmp/a b.x\"";
        galsaBex.CallDwf2Pdf(file);
        galsaBex.CallExportPdf(file);
        galsaBex.CallExportPdf("/tmp/no cameras.x", false);
        galsaBex.CallImportExport(file, "/tmp/c d.y");
        galsaBex.CallExportFile(file);
        galsaBex.CallExportiPad(file);
        // ExportHTML and LinkWithAlnoNor are given an already quoted path, yet the log shows it
        // quoted only once, like the others.
        galsaBex.CallExportHTML(quoted);
        galsaBex.CallTransferToAlnoNor(file);
        galsaBex.CallLinkWithAlnoNor(quoted);
        // CallExportPdf adds " -c " and the quoted path again by default; passing false leaves
        // that out.
        Harness.WaitForLog(Harness.ConverterLog, "-dwf2pdf " + quoted, "-pdfexport " + quoted + " -c " + quoted, "-pdfexport \"/tmp/no cameras.x\"",
            "-ie " + quoted + " \"/tmp/c d.y\"", "-extExport " + quoted, "-extExportiPad " + quoted, "-htmlExport " + quoted, "-mini " + quoted, "-mini -l " + quoted);
    }

    [Fact]
    public void TransferToBunkspeedStartsStarterBesideLibrary()
    {
        galsaBex.CallTransferToBunkspeed("/tmp/a b.bip");
        Harness.WaitForLog(Harness.BunkspeedLog, "\"/tmp/a b.bip\"");
    }

    [Fact]
    public void SupportsJSonWhenConverterExitsWithOne()
    {
        Assert.True(galsaBex.supportsJSon());
        Harness.WaitForLog(Harness.ConverterLog, "-version");
    }

    [Fact]
    public void TempFileNameGetsExtensionOnlyWithoutDot()
    {
        Assert.Equal("a.json", galsaBex.GetValidTempFileName("a", "json"));
        // A name that already contains a dot keeps it unchanged.
        Assert.Equal("a.b", galsaBex.GetValidTempFileName("a.b", "json"));
    }

    [Fact]
    public void DeleteFileFailsWhileFileIsOpenElsewhere()
    {
        string file = Path.Combine(Harness.NewFolder(), "open.dwf");
        using (File.Open(file, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            // FileShare.None holds the file open, so deleting fails. After it is closed, deleting
            // succeeds, and deleting a file that is already gone also returns true.
            Assert.False(galsaBex.DeleteFile(file));
        }
        Assert.True(galsaBex.DeleteFile(file));
        Assert.False(File.Exists(file));
        Assert.True(galsaBex.DeleteFile(file));
    }
}
