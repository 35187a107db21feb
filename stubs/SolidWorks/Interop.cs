// Stand-in for the CAD host's (SolidWorks) API: the interop namespaces that the add-in and the JSON
// exporter use, with only the members they call, and a plain in-memory implementation of them.
// It is not the host; SldWorks.exe (Program.cs) plays the host's part around it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}

namespace SolidWorksTools
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SwAddinAttribute : Attribute
    {
        public string Description { get; set; }
        public string Title { get; set; }
        public bool LoadAtStartup { get; set; }
    }
}

namespace SolidWorksTools.File
{
    /// <summary>
    /// Writes embedded bitmaps to files in the temp folder; Dispose deletes the files it wrote.
    /// </summary>
    public class BitmapHandler : IDisposable
    {
        readonly List<string> files = new List<string>();

        public string CreateFileFromResourceBitmap(string name, Assembly assembly)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            using (Stream resource = assembly.GetManifestResourceStream(name))
            using (Stream file = System.IO.File.Create(path))
            {
                resource.CopyTo(file);
            }
            files.Add(path);
            return path;
        }

        public void Dispose()
        {
            files.ForEach(System.IO.File.Delete);
            files.Clear();
        }
    }
}

namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocNONE, swDocPART, swDocASSEMBLY, swDocDRAWING }
    public enum swCommandItemType_e { swMenuItem = 1, swToolbarItem = 2 }
    public enum swCommandTabButtonTextDisplayStyle_e { swCommandTabButton_TextHorizontal = 1 }
    public enum swUserPreferenceStringValue_e { swDefaultTemplatePart = 1 }
    public enum swSaveAsVersion_e { swSaveAsCurrentVersion }
    public enum swSaveAsOptions_e { swSaveAsOptions_Silent = 1, swSaveAsOptions_Copy = 2, swSaveAsOptions_AvoidRebuildOnSave = 4 }
}

namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        ModelDoc2 IActiveDoc2 { get; }
        string GetUserPreferenceStringValue(int UserPreferenceValue);
        bool SetAddinCallbackInfo(int ModuleHandle, object AddinCallbacks, int Cookie);
        ICommandManager GetCommandManager(int Cookie);
    }

    /// <summary>
    /// The application, with one model file open as its active document (none when null) and the
    /// part-template preference it is given (empty when null).
    /// </summary>
    public class SldWorks : ISldWorks
    {
        readonly string partTemplate;

        public SldWorks(string modelFile, string partTemplate)
        {
            IActiveDoc2 = modelFile == null ? null : ModelDoc2.Open(modelFile);
            this.partTemplate = partTemplate ?? "";
        }

        public ModelDoc2 IActiveDoc2 { get; }
        public object CallbackObject { get; private set; }
        public CommandManager CommandManager { get; } = new CommandManager();

        public string GetUserPreferenceStringValue(int UserPreferenceValue)
        {
            return UserPreferenceValue == (int)swUserPreferenceStringValue_e.swDefaultTemplatePart ? partTemplate : "";
        }

        public bool SetAddinCallbackInfo(int ModuleHandle, object AddinCallbacks, int Cookie)
        {
            CallbackObject = AddinCallbacks;
            return true;
        }

        public ICommandManager GetCommandManager(int Cookie)
        {
            return CommandManager;
        }

        /// <summary>A click on a menu item: calls the add-in's method that the item names as its callback.</summary>
        public void RunCommand(string name)
        {
            string callback = CommandManager.Groups.SelectMany(group => group.Items).First(item => item.Name == name).Callback;
            CallbackObject.GetType().GetMethod(callback).Invoke(CallbackObject, null);
        }
    }

    public interface ICommandManager
    {
        bool GetGroupDataFromRegistry(int UserID, out object IDs);
        ICommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position, bool IgnorePreviousVersion, ref int Errors);
        CommandTab GetCommandTab(int DocumentType, string Title);
        bool RemoveCommandTab(CommandTab Tab);
        CommandTab AddCommandTab(int DocumentType, string Title);
        bool RemoveCommandGroup(int UserID);
    }

    /// <summary>
    /// Keeps the command groups and tabs it is given. The item IDs of the last group created under
    /// each ID stay stored after it is removed, as the host keeps them in its registry.
    /// </summary>
    public class CommandManager : ICommandManager
    {
        readonly Dictionary<int, CommandGroup> stored = new Dictionary<int, CommandGroup>();

        public List<CommandGroup> Groups { get; } = new List<CommandGroup>();
        public List<CommandTab> Tabs { get; } = new List<CommandTab>();

        public bool GetGroupDataFromRegistry(int UserID, out object IDs)
        {
            CommandGroup group;
            IDs = stored.TryGetValue(UserID, out group) ? group.Items.Select(item => item.UserID).ToArray() : null;
            return IDs != null;
        }

        public ICommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position, bool IgnorePreviousVersion, ref int Errors)
        {
            CommandGroup group = new CommandGroup(UserID, Title, IgnorePreviousVersion);
            Groups.Add(group);
            stored[UserID] = group;
            return group;
        }

        public CommandTab GetCommandTab(int DocumentType, string Title)
        {
            return Tabs.FirstOrDefault(tab => tab.DocumentType == DocumentType && tab.Title == Title);
        }

        public bool RemoveCommandTab(CommandTab Tab)
        {
            return Tabs.Remove(Tab);
        }

        public CommandTab AddCommandTab(int DocumentType, string Title)
        {
            CommandTab tab = new CommandTab(DocumentType, Title);
            Tabs.Add(tab);
            return tab;
        }

        public bool RemoveCommandGroup(int UserID)
        {
            return Groups.RemoveAll(group => group.UserID == UserID) > 0;
        }
    }

    public interface ICommandGroup
    {
        string LargeIconList { get; set; }
        string SmallIconList { get; set; }
        string LargeMainIcon { get; set; }
        string SmallMainIcon { get; set; }
        bool HasToolbar { get; set; }
        bool HasMenu { get; set; }
        int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex, string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption);
        bool Activate();
        int get_CommandID(int Index);
    }

    public class CommandItem
    {
        public string Name, Callback;
        public int UserID, CommandID;
    }

    /// <summary>
    /// A command group; each item gets a command ID of the host's, unique in this process.
    /// </summary>
    public class CommandGroup : ICommandGroup
    {
        static int lastCommandID;

        public CommandGroup(int userID, string title, bool ignorePrevious)
        {
            UserID = userID;
            Title = title;
            IgnorePrevious = ignorePrevious;
        }

        public int UserID { get; }
        public string Title { get; }
        public bool IgnorePrevious { get; }
        public bool Active { get; private set; }
        public List<CommandItem> Items { get; } = new List<CommandItem>();
        public string LargeIconList { get; set; }
        public string SmallIconList { get; set; }
        public string LargeMainIcon { get; set; }
        public string SmallMainIcon { get; set; }
        public bool HasToolbar { get; set; }
        public bool HasMenu { get; set; }

        public int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex, string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption)
        {
            Items.Add(new CommandItem { Name = Name, Callback = CallbackFunction, UserID = UserID, CommandID = ++lastCommandID });
            return Items.Count - 1;
        }

        public bool Activate()
        {
            Active = true;
            return true;
        }

        public int get_CommandID(int Index)
        {
            return Items[Index].CommandID;
        }
    }

    public class CommandTab
    {
        public CommandTab(int documentType, string title)
        {
            DocumentType = documentType;
            Title = title;
        }

        public int DocumentType { get; }
        public string Title { get; }
        public List<CommandTabBox> Boxes { get; } = new List<CommandTabBox>();

        public CommandTabBox AddCommandTabBox()
        {
            CommandTabBox box = new CommandTabBox();
            Boxes.Add(box);
            return box;
        }
    }

    public class CommandTabBox
    {
        public List<int> CommandIDs { get; } = new List<int>();

        /// <summary>Takes one text display style for each command ID.</summary>
        public bool AddCommands(int[] CommandIDs, int[] TextTypes)
        {
            if (CommandIDs.Length != TextTypes.Length)
                return false;
            this.CommandIDs.AddRange(CommandIDs);
            return true;
        }
    }

    /// <summary>
    /// A model file, typed by its extension. A part or drawing file is opaque; an assembly file is
    /// text, one component a line: its part file (relative to the assembly's folder), then the
    /// numbers of its transform.
    /// </summary>
    public class ModelDoc2
    {
        readonly string path;
        readonly swDocumentTypes_e type;

        protected ModelDoc2(string path, swDocumentTypes_e type)
        {
            this.path = Path.GetFullPath(path);
            this.type = type;
        }

        public static ModelDoc2 Open(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("No such model file", path);
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".sldasm": return new AssemblyDoc(path);
                case ".sldprt": return new ModelDoc2(path, swDocumentTypes_e.swDocPART);
                case ".slddrw": return new ModelDoc2(path, swDocumentTypes_e.swDocDRAWING);
                default: return new ModelDoc2(path, swDocumentTypes_e.swDocNONE);
            }
        }

        public new int GetType()
        {
            return (int)type;
        }

        public string GetTitle()
        {
            return Path.GetFileName(path);
        }

        public string GetPathName()
        {
            return path;
        }

        /// <summary>Writes a copy of the model file; returns 0, or 1 when it can't.</summary>
        public int SaveAs3(string Name, int Version, int Options)
        {
            try
            {
                File.Copy(path, Name, true);
                return 0;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return 1;
            }
        }
    }

    public class AssemblyDoc : ModelDoc2
    {
        readonly Component2[] components;

        public AssemblyDoc(string path) : base(path, swDocumentTypes_e.swDocASSEMBLY)
        {
            string folder = Path.GetDirectoryName(GetPathName());
            components = File.ReadAllLines(path)
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(words => words.Length > 0)
                .Select((words, index) => new Component2(Path.Combine(folder, words[0]), index + 1,
                    words.Skip(1).Select(word => double.Parse(word, CultureInfo.InvariantCulture)).ToArray()))
                .ToArray();
        }

        public object GetComponents(bool ToplevelOnly)
        {
            return components;
        }
    }

    /// <summary>A component of an assembly; named after its part file and its line in the assembly.</summary>
    public class Component2
    {
        readonly string file;

        public Component2(string file, int line, double[] transform)
        {
            this.file = file;
            Name2 = Path.GetFileNameWithoutExtension(file) + "-" + line;
            Transform2 = new MathTransform { ArrayData = transform };
        }

        public string Name2 { get; }
        public MathTransform Transform2 { get; }

        /// <summary>The component's model, or null when its part file is missing.</summary>
        public object GetModelDoc2()
        {
            return File.Exists(file) ? ModelDoc2.Open(file) : null;
        }
    }

    public class MathTransform
    {
        public object ArrayData { get; set; }
    }
}
