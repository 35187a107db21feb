// Stand-in for the CAD host (SolidWorks) program. It does the host's part for one add-in, no more:
//   SldWorks.exe /register ADDIN.dll        calls the add-in's [ComRegisterFunction], as regasm does
//   SldWorks.exe /unregister ADDIN.dll      calls its [ComUnregisterFunction]
//   SldWorks.exe [/template:PART_TEMPLATE] ADDIN.dll MODEL [MENU ITEM...]
//     opens MODEL, loads the add-in, prints what it built, runs the named menu items and unloads it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

static class Program
{
    const string TemplateOption = "/template:";

    static void Main(string[] args)
    {
        string template = null;
        if (args[0].StartsWith(TemplateOption))
        {
            template = args[0].Substring(TemplateOption.Length);
            args = args.Skip(1).ToArray();
        }
        bool register = args[0] == "/register";
        if (register || args[0] == "/unregister")
        {
            Type registered = AddinType(args[1]);
            Type attribute = register ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
            MethodInfo function = registered.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .First(method => method.IsDefined(attribute, false));
            // Only the marked function is called, unlike regasm, which also writes the COM class
            // registration.
            function.Invoke(null, new object[] { registered });
            Console.WriteLine("Called " + function.Name + "(" + registered.FullName + "), {" + registered.GUID + "}");
            return;
        }

        SldWorks application = new SldWorks(args[1], template);
        ISwAddin addin = (ISwAddin)Activator.CreateInstance(AddinType(args[0]));
        Console.WriteLine("ConnectToSW: " + addin.ConnectToSW(application, 1));

        CommandManager commands = application.CommandManager;
        foreach (CommandGroup group in commands.Groups)
        {
            Console.WriteLine("Command group " + group.UserID + " \"" + group.Title + "\"" + (group.HasMenu ? ", menu" : "") + (group.HasToolbar ? ", toolbar" : "")
                + (group.Active ? ", active" : "") + (group.IgnorePrevious ? ", previous layout ignored" : ""));
            foreach (CommandItem item in group.Items)
                Console.WriteLine("  command " + item.CommandID + ": \"" + item.Name + "\" calls " + item.Callback + "()");
            Console.WriteLine("  icons: " + string.Join(", ", group.LargeIconList, group.SmallIconList, group.LargeMainIcon, group.SmallMainIcon));
        }
        foreach (CommandTab tab in commands.Tabs)
            Console.WriteLine("Tab \"" + tab.Title + "\" for " + (swDocumentTypes_e)tab.DocumentType + ": commands " + string.Join(" ", tab.Boxes.SelectMany(box => box.CommandIDs)));
        string icon = commands.Groups.Select(group => group.LargeIconList).FirstOrDefault();

        foreach (string name in args.Skip(2))
        {
            Console.WriteLine("Menu item \"" + name + "\"");
            application.RunCommand(name);
        }

        try
        {
            Console.WriteLine("DisconnectFromSW: " + addin.DisconnectFromSW());
        }
        catch (ArgumentException e)
        {
            Console.WriteLine("DisconnectFromSW: " + e.GetType().Name + ": " + e.Message.Replace(Environment.NewLine, " "));
        }
        Console.WriteLine("After unload: " + commands.Groups.Count + " command groups, icon files " + (icon != null && File.Exists(icon) ? "kept" : "deleted"));
    }

    static Type AddinType(string addinFile)
    {
        return Assembly.LoadFrom(addinFile).GetExportedTypes().First(type => typeof(ISwAddin).IsAssignableFrom(type));
    }
}
