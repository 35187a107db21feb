using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace JSONExporter
{
    /// <summary>
    /// Writes the active document as JSON for the converter: its title, a copy of its file beside
    /// the JSON file and, for an assembly, each component's name, copied file and transform.
    /// Components that cannot be written are left out and reported by postexportresultnotifier.
    /// </summary>
    public class CJSONExporter
    {
        public static ISldWorks mSWApplication;

        public static bool exportFile(string fileName, bool exportComponents, bool showNotifications)
        {
            postexportresultnotifier.reset();
            ModelDoc2 document = mSWApplication.IActiveDoc2;
            if (document == null)
            {
                return false;
            }

            string folder = Path.GetDirectoryName(fileName);
            // Saves a copy of the model's file into the JSON file's folder, as ExportHTML does; null
            // when that fails.
            string SaveCopy(ModelDoc2 model)
            {
                string copy = Path.Combine(folder, Path.GetFileName(model.GetPathName()));
                int errors = model.SaveAs3(copy, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)(swSaveAsOptions_e.swSaveAsOptions_Silent | swSaveAsOptions_e.swSaveAsOptions_Copy));
                return errors == 0 ? copy : null;
            }

            string documentFile = SaveCopy(document);
            if (documentFile == null)
            {
                return false;
            }

            List<object> components = new List<object>();
            if (exportComponents && document.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                foreach (Component2 component in (object[])((AssemblyDoc)document).GetComponents(true))
                {
                    ModelDoc2 model = component.GetModelDoc2() as ModelDoc2;
                    string componentFile = model == null ? null : SaveCopy(model);
                    if (componentFile == null)
                    {
                        postexportresultnotifier.appendFailedComponent(component.Name2);
                    }
                    else
                    {
                        components.Add(new { name = component.Name2, file = componentFile, transform = component.Transform2.ArrayData });
                    }
                }
            }

            try
            {
                File.WriteAllText(fileName, JsonConvert.SerializeObject(new { title = document.GetTitle(), file = documentFile, components }, Formatting.Indented));
            }
            catch (IOException)
            {
                return false;
            }

            if (showNotifications)
            {
                postexportresultnotifier.checkForNotifications();
            }
            return true;
        }
    }
}
