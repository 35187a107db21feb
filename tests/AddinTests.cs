using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using WelvaTor;
using Xunit;

public class AddinTests
{
    const string Template = "part.prtdot";

    static string Part(string name)
    {
        // Each part gets its own new folder, and its text includes a new GUID, so no two parts
        // have the same content.
        string file = Path.Combine(Harness.NewFolder(), name + ".sldprt");
        File.WriteAllText(file, name + " " + Guid.NewGuid());
        return file;
    }

    /// <summary>The host's part: an application with the model open, and the add-in loaded into it.</summary>
    static SldWorks Loaded(string model, string template = Template)
    {
        // A null model leaves the application with no active document, and a null template makes
        // the part-template preference empty.
        SldWorks application = new SldWorks(model, template);
        Assert.True(new SwAddin().ConnectToSW(application, 1));
        return application;
    }

    [Fact]
    public void RegisterWritesBothKeysAndUnregisterRemovesThem()
    {
        // The add-in key goes under LocalMachine and the startup key under CurrentUser; both are
        // named by the class GUID in braces.
        string addinKey = "SOFTWARE\\SolidWorks\\Addins\\{" + typeof(SwAddin).GUID + "}";
        string startupKey = "Software\\SolidWorks\\AddInsStartup\\{" + typeof(SwAddin).GUID + "}";
        SwAddin.RegisterFunction(typeof(SwAddin));
        using (RegistryKey addin = Registry.LocalMachine.OpenSubKey(addinKey))
        {
            Assert.Equal(0, addin.GetValue(null));
            Assert.Equal("AlnoNor Solidworks HTML Exporter", addin.GetValue("Description"));
            Assert.Equal("WelvaTor", addin.GetValue("Title"));
        }
        using (RegistryKey startup = Registry.CurrentUser.OpenSubKey(startupKey))
        {
            Assert.Equal(1, startup.GetValue(null));
            // GetValueKind("") reads the key's default value, which must be a DWord set to 1.
            Assert.Equal(RegistryValueKind.DWord, startup.GetValueKind(""));
        }

        SwAddin.UnregisterFunction(typeof(SwAddin));
        Assert.Null(Registry.LocalMachine.OpenSubKey(addinKey));
        Assert.Null(Registry.CurrentUser.OpenSubKey(startupKey));
        // The keys are already gone, so a second unregister shows exactly one message box.
        string box = Assert.Single(Harness.MessageBoxes(() => SwAddin.UnregisterFunction(typeof(SwAddin))));
        Assert.StartsWith("There was a problem unregistering this dll", box);
    }

    [Fact]
    public void LoadBuildsCommandGroupWithIconsAndTabs()
    {
        SldWorks application = Loaded(Part("load"));
        CommandGroup group = Assert.Single(application.CommandManager.Groups);
        // Each callback is the name of an add-in method that RunCommand invokes by reflection, so
        // a renamed method has to be renamed here too.
        Assert.Equal(new[] { "Export to HTML:ExportHTML", "Export Animation:ExportAnimation", "HTML Settings:HTMLSettings", "Register:RegisterPlugin", "About:AboutPlugin" },
            group.Items.Select(item => item.Name + ":" + item.Callback));
        Assert.True(group.HasMenu && group.HasToolbar && group.Active);
        Assert.False(group.IgnorePrevious);
        Assert.All(new[] { group.LargeIconList, group.SmallIconList, group.LargeMainIcon, group.SmallMainIcon }, icon => Assert.True(File.Exists(icon)));
        // The large icon list file has the same length as the embedded
        // "WelvaTor.ToolbarLarge.bmp", so it was written from that resource.
        Assert.Equal(typeof(SwAddin).Assembly.GetManifestResourceStream("WelvaTor.ToolbarLarge.bmp").Length, new FileInfo(group.LargeIconList).Length);

        Assert.Equal(new[] { (int)swDocumentTypes_e.swDocASSEMBLY, (int)swDocumentTypes_e.swDocDRAWING, (int)swDocumentTypes_e.swDocPART },
            application.CommandManager.Tabs.Select(tab => tab.DocumentType));
        // Each of the three tabs has a single box holding all five command IDs, in item order.
        Assert.All(application.CommandManager.Tabs, tab => Assert.Equal(group.Items.Select(item => item.CommandID), tab.Boxes.Single().CommandIDs));
    }

    [Fact]
    public void ReloadKeepsPreviousLayoutUnlessStoredIDsDiffer()
    {
        SldWorks application = Loaded(Part("reload"));
        // A second connect finds the same item IDs stored, so it keeps the previous layout, and
        // the tab count stays at 3.
        Assert.True(new SwAddin().ConnectToSW(application, 1));
        Assert.False(application.CommandManager.Groups.Last().IgnorePrevious);
        Assert.Equal(3, application.CommandManager.Tabs.Count);

        int errors = 0;
        // CreateCommandGroup2 overwrites the stored IDs for this group ID with { 9 }. The next
        // connect sees IDs that differ from its own and asks the host to ignore the previous
        // layout.
        application.CommandManager.CreateCommandGroup2(SwAddin.mainCmdGroupID, "older", "", "", -1, false, ref errors)
            .AddCommandItem2("Older", -1, "", "", 0, "Older", "", 9, 1);
        Assert.True(new SwAddin().ConnectToSW(application, 1));
        Assert.True(application.CommandManager.Groups.Last().IgnorePrevious);
    }

    [Fact]
    public void CompareIDsIgnoresOrderButNotMultiplicity()
    {
        SwAddin addin = new SwAddin();
        // The same elements in another order match; different lengths do not; and { 0, 1, 1 }
        // against { 0, 1, 2 } fails because the counts of 1 and 2 differ.
        Assert.True(addin.CompareIDs(new[] { 2, 0, 1 }, new[] { 0, 1, 2 }));
        Assert.False(addin.CompareIDs(new[] { 0, 1 }, new[] { 0, 1, 1 }));
        Assert.False(addin.CompareIDs(new[] { 0, 1, 1 }, new[] { 0, 1, 2 }));
    }

    [Fact]
    public void UnloadRemovesGroupAndIconsBeforeReleaseFails()
    {
        SldWorks application = new SldWorks(Part("unload"), Template);
        SwAddin addin = new SwAddin();
        addin.ConnectToSW(application, 1);
        string icon = application.CommandManager.Groups.Single().SmallMainIcon;

        // The call ends in ArgumentException, yet by then the group has been removed and the icon
        // file deleted.
        Assert.Throws<ArgumentException>(() => addin.DisconnectFromSW());
        Assert.Empty(application.CommandManager.Groups);
        Assert.False(File.Exists(icon));
    }

    [Theory]
    [InlineData("export.sldprt", "AlnoNorSldWrks.sldprt")]
    [InlineData("export.sldasm", "AlnoNorSldWrks.sldasm")]
    [InlineData("export.slddrw", "AlnoNorSldWrks.")]
    public void ExportToHtmlSavesCopyAndStartsConverter(string model, string copy)
    {
        Harness.ClearLogs();
        string file = Path.Combine(Harness.NewFolder(), model);
        File.WriteAllText(file, "");
        string tempCopy = Path.GetTempPath() + copy;
        // The leftover copy is deleted first, so File.Exists below proves that this run wrote it.
        File.Delete(tempCopy);

        SldWorks application = Loaded(file);
        application.RunCommand("Export to HTML");
        Assert.True(File.Exists(tempCopy));
        Harness.WaitForLog(Harness.ConverterLog, "-htmlExport " + tempCopy);

        // Once the model's file is gone the stand-in cannot save: the earlier copy is not handed on.
        File.Delete(file);
        Assert.Equal(new[] { "Export Failed." }, Harness.MessageBoxes(() => application.RunCommand("Export to HTML")));
    }

    [Fact]
    public void ExportsWithoutPartTemplateShowTheAddinsMessage()
    {
        SldWorks application = Loaded(Part("no-template"), null);
        List<string> boxes = Harness.MessageBoxes(() =>
        {
            application.RunCommand("Export to HTML");
            application.RunCommand("Export Animation");
        });
        Assert.Equal(2, boxes.Count);
        Assert.All(boxes, box => Assert.StartsWith("There is no part template available.", box));
    }

    [Fact]
    public void ExportAnimationWritesJsonAndListsComponentsThatCannotBeWritten()
    {
        Harness.ClearLogs();
        string folder = Harness.NewFolder();
        File.WriteAllText(Path.Combine(folder, "anim-frame.sldprt"), "frame");
        // Two components of 16 numbers each, and no file is written for the wheel part. Names come
        // from the part file and the component's line: anim-frame-1 and anim-wheel-2.
        File.WriteAllText(Path.Combine(folder, "anim.sldasm"), "anim-frame.sldprt 1 0 0 0 1 0 0 0 1 0.5 0 0.25 1 0 0 0\nanim-wheel.sldprt 1 0 0 0 1 0 0 0 1 0 0 0 1 0 0 0\n");
        SldWorks application = Loaded(Path.Combine(folder, "anim.sldasm"));

        // The wheel's part file is missing, so GetModelDoc2 gives null and the exporter lists the
        // component as failed.
        Assert.Equal(new[] { "Cannot write to file:\nanim-wheel-2" }, Harness.MessageBoxes(() => application.RunCommand("Export Animation")));
        string json = Path.GetTempPath() + "ALNONOR_TEMP_JSON.json";
        JObject export = JObject.Parse(File.ReadAllText(json));
        Assert.Equal("anim.sldasm", (string)export["title"]);
        Assert.Equal(File.ReadAllText(Path.Combine(folder, "anim.sldasm")), File.ReadAllText((string)export["file"]));
        JToken component = Assert.Single(export["components"]);
        Assert.Equal("anim-frame-1", (string)component["name"]);
        Assert.Equal("frame", File.ReadAllText((string)component["file"]));
        // Index 11 is the twelfth number on the frame's line: 1 0 0 0 1 0 0 0 1 0.5 0 0.25 gives
        // 0.25.
        Assert.Equal(0.25, (double)component["transform"][11]);
        Harness.WaitForLog(Harness.ConverterLog, "-htmlExport " + json);

        // Each export starts with an empty list: once the part is there, nothing is reported again.
        File.WriteAllText(Path.Combine(folder, "anim-wheel.sldprt"), "wheel");
        Assert.Empty(Harness.MessageBoxes(() => application.RunCommand("Export Animation")));
        // With the wheel's part present, both components are written.
        Assert.Equal(2, JObject.Parse(File.ReadAllText(json))["components"].Count());
    }

    [Fact]
    public void ExportAnimationWithoutActiveDocumentFails()
    {
        // With no active document the exporter returns false and the add-in shows "Export
        // Failed.".
        SldWorks application = Loaded(null);
        Assert.Equal(new[] { "Export Failed." }, Harness.MessageBoxes(() => application.RunCommand("Export Animation")));
    }

    [Fact]
    public void SettingsRegisterAndAboutStartConverter()
    {
        Harness.ClearLogs();
        SldWorks application = Loaded(Part("menu"));
        foreach (string item in new[] { "HTML Settings", "Register", "About" })
        {
            application.RunCommand(item);
        }
        // Passes once the log holds all three switches.
        Harness.WaitForLog(Harness.ConverterLog, "-htmlSettings", "-register", "-about");
    }
}
