/*
 * Registers itself as a COM add-in for SolidWorks and adds a command group whose buttons export
 * the active model and launch an external converter. The COM registration functions write and
 * remove the registry keys SolidWorks reads to find and auto-load the add-in. On connect,
 * ConnectToSW stores the application, shares it with the JSON exporter, registers this object for
 * callbacks and builds the toolbar, menu and command tabs; SolidWorks then invokes the public
 * methods named in AddCommandItem2 by name. The constructor points the shared CGalsaBex instance
 * at the registry value holding the converter path, which every button relies on. DisconnectFromSW
 * removes the group and releases the COM objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;


using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using SolidWorksTools;
using SolidWorksTools.File;

namespace WelvaTor
{
    /// <summary>
    /// This GUID becomes t.GUID in the registration functions and names the Addins and
    /// AddInsStartup keys; the SwAddin attribute supplies the Description, Title and LoadAtStartup
    /// values written there.
    /// </summary>
    [Guid("16CCB037-A616-4B4D-8409-FD148228A50A")]
    [SwAddin(
        Description = "AlnoNor Solidworks HTML Exporter",
        Title = "WelvaTor",
        LoadAtStartup = true
        )]
    [ComVisible(true)]
    public class SwAddin : ISwAddin
    {
        #region Local Variables
        /// <summary>
        /// Set in ConnectToSW, then released and nulled in DisconnectFromSW; the command methods
        /// assume a live connection.
        /// </summary>
        ISldWorks iSwApp = null;
        ICommandManager iCmdMgr = null;
        /// <summary>
        /// Cookie from SolidWorks, passed back in SetAddinCallbackInfo.
        /// </summary>
        int addinID = 0;
        /// <summary>
        /// Created lazily in AddCommandMgr and disposed in RemoveCommandMgr.
        /// </summary>
        BitmapHandler iBmp;

        /// <summary>
        /// Group ID shared by CreateCommandGroup2, GetGroupDataFromRegistry and RemoveCommandGroup.
        /// The five item IDs are the user IDs given to AddCommandItem2 and compared with the IDs
        /// SolidWorks stored for this group.
        /// </summary>
        public const int mainCmdGroupID = 5;
        public const int mainItemID1 = 0;
        public const int mainItemID2 = 1;
        public const int mainItemID3 = 2;
        public const int mainItemID4 = 3;
        public const int mainItemID5 = 4;

        public ISldWorks SwApp
        {
            get
            {
                return this.iSwApp;
            }
        }
        public ICommandManager CmdMgr
        {
            get
            {
                return this.iCmdMgr;
            }
        }
        #endregion

        #region SolidWorks Registration

        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            #region Get Custom Attribute: SwAddinAttribute
            // The attribute is read from SwAddin itself rather than from t. HKLM gets the Addins
            // key with default value 0 plus Description and Title. HKCU gets the AddInsStartup
            // key, whose default DWORD is 1 when LoadAtStartup is true and 0 otherwise. If the
            // attribute is absent, the NullReferenceException comes after the HKLM key and its
            // default value are already written.
            SwAddinAttribute SWattr = null;
            Type type = typeof(SwAddin);

            foreach (System.Attribute attr in type.GetCustomAttributes(false))
            {
                if (attr is SwAddinAttribute)
                {
                    SWattr = attr as SwAddinAttribute;
                    break;
                }
            }
            #endregion

            try
            {
                Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey hkcu = Microsoft.Win32.Registry.CurrentUser;

                string keyname = "SOFTWARE\\SolidWorks\\Addins\\{" + t.GUID.ToString() + "}";
                Microsoft.Win32.RegistryKey addinkey = hklm.CreateSubKey(keyname);
                addinkey.SetValue(null, 0);

                addinkey.SetValue("Description", SWattr.Description);
                addinkey.SetValue("Title", SWattr.Title);

                keyname = "Software\\SolidWorks\\AddInsStartup\\{" + t.GUID.ToString() + "}";
                addinkey = hkcu.CreateSubKey(keyname);
                addinkey.SetValue(null, Convert.ToInt32(SWattr.LoadAtStartup), Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch (NullReferenceException nl)
            {
                // Failures are written to the console and shown in a message box, not rethrown, so
                // registration itself does not fail.
                Console.WriteLine("There was a problem registering this dll: SWattr is null. \n\"" + nl.Message + "\"");
                System.Windows.Forms.MessageBox.Show("There was a problem registering this dll: SWattr is null.\n\"" + nl.Message + "\"");
            }

            catch (Exception e)
            {
                Console.WriteLine(e.Message);

                System.Windows.Forms.MessageBox.Show("There was a problem registering the function: \n\"" + e.Message + "\"");
            }
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            // DeleteSubKey throws when a key does not exist; the general handler catches it, and a
            // failure on the HKLM key skips the HKCU deletion.
            try
            {
                Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey hkcu = Microsoft.Win32.Registry.CurrentUser;

                string keyname = "SOFTWARE\\SolidWorks\\Addins\\{" + t.GUID.ToString() + "}";
                hklm.DeleteSubKey(keyname);

                keyname = "Software\\SolidWorks\\AddInsStartup\\{" + t.GUID.ToString() + "}";
                hkcu.DeleteSubKey(keyname);
            }
            catch (NullReferenceException nl)
            {
                Console.WriteLine("There was a problem unregistering this dll: " + nl.Message);
                System.Windows.Forms.MessageBox.Show("There was a problem unregistering this dll: \n\"" + nl.Message + "\"");
            }
            catch (Exception e)
            {
                Console.WriteLine("There was a problem unregistering this dll: " + e.Message);
                System.Windows.Forms.MessageBox.Show("There was a problem unregistering this dll: \n\"" + e.Message + "\"");
            }
        }

        public SwAddin()
        {
            // Must run before any command. Without this location, GetExeFileName returns an empty
            // string and every launch silently does nothing.
            GalsaBex.CGalsaBex.getInstance().SetRegistryKeyLocation("Software\\AlnoNor\\AlnoNor HTML From SolidWorks 2017", "ExeFileName");
        }
        #endregion

        #region ISwAddin Implementation
        public bool ConnectToSW(object ThisSW, int cookie)
        {
            // Order matters: the application is stored and handed to CJSONExporter before
            // callbacks and commands exist. SetAddinCallbackInfo then lets SolidWorks call the
            // callback names given in AddCommandItem2 on this instance.
            iSwApp = (ISldWorks)ThisSW;
            addinID = cookie;

            JSONExporter.CJSONExporter.mSWApplication = iSwApp;			
			
            //Setup callbacks
            iSwApp.SetAddinCallbackInfo(0, this, addinID);

            iCmdMgr = iSwApp.GetCommandManager(cookie);
            AddCommandMgr();

            return true;
        }

        public bool DisconnectFromSW()
        {
            // The command group is removed while iCmdMgr is still valid, before the COM references
            // are released.
            RemoveCommandMgr();
            System.Runtime.InteropServices.Marshal.ReleaseComObject(iCmdMgr);
            iCmdMgr = null;
            System.Runtime.InteropServices.Marshal.ReleaseComObject(iSwApp);
            iSwApp = null;
            //The addin _must_ call GC.Collect() here in order to retrieve all managed code pointers 
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // A second collection reclaims objects whose finalizers ran during the first pass.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return true;
        }
        #endregion

        #region UI Methods
        public void AddCommandMgr()
        {
            ICommandGroup cmdGroup;
            if (iBmp == null)
                iBmp = new BitmapHandler();
            Assembly thisAssembly;

            string title = "AlnoNor HTML Exporter";
            string toolTip = "AlnoNor HTML Exporter";

            int[] docTypes = new int[]{(int)swDocumentTypes_e.swDocASSEMBLY,
								   (int)swDocumentTypes_e.swDocDRAWING,
								   (int)swDocumentTypes_e.swDocPART};

            thisAssembly = System.Reflection.Assembly.GetAssembly(this.GetType());

            int cmdGroupErr = 0;
            bool ignorePrevious = false;

            object registryIDs;
            // Stored IDs that differ from the five known ones set ignorePrevious, so SolidWorks
            // discards saved toolbar customization for the group. For example, a stored set
            // {0,1,2} has a different count and triggers it, while no stored data leaves
            // ignorePrevious false.
            bool getDataResult = iCmdMgr.GetGroupDataFromRegistry(mainCmdGroupID, out registryIDs);

            int[] knownIDs = new int[5] { mainItemID1, mainItemID2, mainItemID3, mainItemID4, mainItemID5 };

            if (getDataResult)
            {
                if (!CompareIDs((int[])registryIDs, knownIDs)) //if the registry is out of date
                {
                    ignorePrevious = true;
                }
            }

            cmdGroup = iCmdMgr.CreateCommandGroup2(mainCmdGroupID, title, toolTip, "", -1, ignorePrevious, ref cmdGroupErr);

            // BitmapHandler writes each embedded bitmap resource to a file and returns its path;
            // the ImageListIndex 0 to 4 passed to AddCommandItem2 picks an image from these
            // strips.
            cmdGroup.LargeIconList = iBmp.CreateFileFromResourceBitmap("WelvaTor.ToolbarLarge.bmp", thisAssembly);
            cmdGroup.SmallIconList = iBmp.CreateFileFromResourceBitmap("WelvaTor.ToolbarSmall.bmp", thisAssembly);
            cmdGroup.LargeMainIcon = iBmp.CreateFileFromResourceBitmap("WelvaTor.MainIconLarge.bmp", thisAssembly);
            cmdGroup.SmallMainIcon = iBmp.CreateFileFromResourceBitmap("WelvaTor.MainIconSmall.bmp", thisAssembly);

            int cmdIndex0, cmdIndex1, cmdIndex2, cmdIndex3, cmdIndex4;

            int menuToolbarOption = (int)(swCommandItemType_e.swMenuItem | swCommandItemType_e.swToolbarItem);

            // The callback strings must match public method names of this class, since SolidWorks
            // invokes them by name. The returned indexes are later turned into command IDs for the
            // tabs.
            cmdIndex0 = cmdGroup.AddCommandItem2("Export to HTML", -1, "Export current model to HTML", "Export to HTML", 0, "ExportHTML", "", mainItemID1, menuToolbarOption);
            cmdIndex1 = cmdGroup.AddCommandItem2("Export Animation", -1, "Export current model to HTML with Animation", "Export Animation", 1, "ExportAnimation", "", mainItemID2, menuToolbarOption);
            cmdIndex2 = cmdGroup.AddCommandItem2("HTML Settings", -1, "Configure AlnoNor HTML Exporter", "HTML Settings", 2, "HTMLSettings", "", mainItemID3, menuToolbarOption);
            cmdIndex3 = cmdGroup.AddCommandItem2("Register", -1, "Register AlnoNor HTML Exporter", "Register", 3, "RegisterPlugin", "", mainItemID4, menuToolbarOption);
            cmdIndex4 = cmdGroup.AddCommandItem2("About", -1, "About AlnoNor HTML Exporter", "About", 4, "AboutPlugin", "", mainItemID5, menuToolbarOption);
            cmdGroup.HasToolbar = true;
            cmdGroup.HasMenu = true;
            cmdGroup.Activate();

            foreach (int type in docTypes)
            {
                CommandTab cmdTab;

                // Any existing tab with this title is removed and rebuilt on every connect; cmdTab
                // is nulled so the branch below always runs.
                cmdTab = iCmdMgr.GetCommandTab(type, title);
                iCmdMgr.RemoveCommandTab(cmdTab);
                cmdTab = null;

                if (cmdTab == null)
                {
                    cmdTab = iCmdMgr.AddCommandTab(type, title);

                    CommandTabBox cmdBox = cmdTab.AddCommandTabBox();

                    // The command ID array and the text style array are paired by position, and
                    // both hold five entries, one per button.
                    int[] cmdIDBox = new int[]
                    {
						cmdGroup.get_CommandID(cmdIndex0),
						cmdGroup.get_CommandID(cmdIndex1),
						cmdGroup.get_CommandID(cmdIndex2),
						cmdGroup.get_CommandID(cmdIndex3),
						cmdGroup.get_CommandID(cmdIndex4)
                    };

                    int[] textBoxBox = new int[]
                    {
						(int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextHorizontal,(int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextHorizontal,(int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextHorizontal,(int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextHorizontal,(int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextHorizontal
                    };

                    cmdBox.AddCommands(cmdIDBox, textBoxBox);
                }

            }
            thisAssembly = null;
        }

        public void RemoveCommandMgr()
        {
            // Assumes AddCommandMgr ran first, since iBmp is only created there.
            iBmp.Dispose();
            iCmdMgr.RemoveCommandGroup(mainCmdGroupID);
        }

        public bool CompareIDs(int[] storedIDs, int[] addinIDs)
        {
            // Compares the two sets while ignoring order, by sorting copies: {4,3,2,1,0} against
            // {0,1,2,3,4} returns true. Different counts return false, and duplicates must match
            // in number.
            List<int> storedList = new List<int>(storedIDs);
            List<int> addinList = new List<int>(addinIDs);

            addinList.Sort();
            storedList.Sort();

            if (addinList.Count != storedList.Count)
            {
                return false;
            }

            for (int i = 0; i < addinList.Count; ++i)
            {
                if (addinList[i] != storedList[i])
                {
                    return false;
                }
            }

            return true;
        }

        #endregion

        public string GetTempFileName(string baseName, string fileExt)
        {
            // Returns only a file name, not a full path; callers prepend the temp folder.
            return GalsaBex.CGalsaBex.getInstance().GetValidTempFileName(baseName, fileExt);
        }

        public void ExportHTML()
        {
            // Proceeds only when a default part template is configured, and assumes an active
            // document, since IActiveDoc2 is used without a check. The copy goes to a fixed name
            // in the temp folder, e.g. AlnoNorSldWrks.sldprt for a part, so each export overwrites
            // the previous one before the converter gets the quoted path.
            string partTemplate = iSwApp.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplatePart);
            if (partTemplate != null && partTemplate != "")
            {

                ModelDoc2 currentDocument = iSwApp.IActiveDoc2;
                int solidworks_type = currentDocument.GetType();

                string filext = "";

                // Drawings and other types leave filext empty, giving a name such as
                // "AlnoNorSldWrks." for SaveAs3.
                switch (solidworks_type)
                {
                    case (int)swDocumentTypes_e.swDocPART:
                        filext = "sldprt";
                        break;
                    case (int)swDocumentTypes_e.swDocASSEMBLY:
                        filext = "sldasm";
                        break;
                    default:
                        break;
                }

                
                string file = GetTempFileName("AlnoNorSldWrks", filext);

                // GetTempPath ends with a directory separator, so plain concatenation gives a
                // valid path.
                string tempfile = System.IO.Path.GetTempPath() + file;

                // Copy mode saves to the temp path without changing the open document's own path
                // or dirty state; Silent suppresses dialogs.
                // A failed save leaves no copy, or a previous export's, so the converter is not started.
                if (currentDocument.SaveAs3(tempfile,(int)swSaveAsVersion_e.swSaveAsCurrentVersion,(int)(swSaveAsOptions_e.swSaveAsOptions_Silent | swSaveAsOptions_e.swSaveAsOptions_Copy | swSaveAsOptions_e.swSaveAsOptions_AvoidRebuildOnSave)) != 0)
                {
                    MessageBox.Show("Export Failed.");
                }
                else
                {
                    // The converter is started without waiting, so it reads the temp copy after
                    // this method has returned.
                    GalsaBex.CGalsaBex.getInstance().CallExportHTML(tempfile);
                }
                
            }
            else
            {
                MessageBox.Show("There is no part template available. Please check your options and make sure there is a part template selected, or select a new part template.");
            }
        }

        public void ExportAnimation()
        {
            // Writes the model through CJSONExporter to ALNONOR_TEMP_JSON.json in the temp folder
            // and hands that file to the same -htmlExport switch as ExportHTML. A false result
            // from exportFile shows the failure message and starts nothing.
            string partTemplate = iSwApp.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplatePart);
            if (partTemplate != null && partTemplate != "")
            {

                string file = GetTempFileName("ALNONOR_TEMP_JSON", "json");

                string tempFile = System.IO.Path.GetTempPath() + file;

                if (!JSONExporter.CJSONExporter.exportFile(tempFile, true, true))
                {
                    MessageBox.Show("Export Failed.");
                }
                else
                {
                    GalsaBex.CGalsaBex.getInstance().CallExportHTML(tempFile);
                }
            }
            else
            {
                MessageBox.Show("There is no part template available. Please check your options and make sure there is a part template selected, or select a new part template.");
            }
        }
        
        //Settings Click
        public void HTMLSettings()
        {
            // Settings, Register and About each launch the converter with their own switch and
            // return at once.
            GalsaBex.CGalsaBex.getInstance().CallHTMLSettings();
        }
        //Register Click
        public void RegisterPlugin()
        {
            GalsaBex.CGalsaBex.getInstance().CallRegister();
        }
        //About Click
        public void AboutPlugin()
        {
            GalsaBex.CGalsaBex.getInstance().CallAbout();
        }
    }
}
