/*
 * Launches an external converter program with command-line switches, and provides small file and
 * image helpers. A single shared instance, obtained through getInstance, holds a registry subkey
 * path and value name set by SetRegistryKeyLocation. Each Call method quotes its file arguments,
 * builds a switch string and hands it to StartExe, which resolves the program path through
 * GetExeFileName and starts it without waiting. The path is read from the current-user hive first
 * and then the local-machine hive, so SetRegistryKeyLocation must run before any Call method can
 * start anything. supportsJSon runs the same program synchronously with -version and reads its
 * exit code.
 */
using System.Diagnostics;
using System.Windows.Media.Imaging;
using System.Drawing;
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace GalsaBex
{
    public class CGalsaBex
    {
        /// <summary>
        /// Registry value name and subkey path that name the converter executable; both stay null
        /// until SetRegistryKeyLocation runs, and GetExeFileName returns an empty string while
        /// either is null or empty.
        /// </summary>
        private string m_registryKeyName;
        private string m_registryKeyPath;

        #region Singleton
        /// <summary>
        /// Created on the first getInstance call and shared by every later caller, so a registry
        /// location set through one caller applies to all of them.
        /// </summary>
        private static CGalsaBex m_instance;
        #endregion

        public void SetRegistryKeyLocation(string registryKeyPath, string registryKeyName)
        {
            m_registryKeyPath = registryKeyPath;
            m_registryKeyName = registryKeyName;
        }

        //get the only instance on the class
        public static CGalsaBex getInstance()
        {
            // The constructor is private, so this is the only way to obtain an instance.
            if (m_instance == null)
            {
                m_instance = new CGalsaBex();
            }

            return m_instance;
        }

        public void CallHelp(string helpType = "offline")
        {
            // The switch and helpType are joined by one space, so the default gives " -help
            // offline".
            string params_ = " -help " + helpType;
            StartExe(params_);
        }

        public void CallAbout()
        {
            string params_ = " -about ";
            StartExe(params_);
        }

        public void CallEmbedPdf()
        {
            string params_ = " -pdfembed ";
            StartExe(params_);
        }

        public void CallMergePdf()
        {
            string params_ = " -pdfmerge  ";
            StartExe(params_);
        }

        public void CallPdfSettings()
        {
            string params_ = " -pdfTemplate";
            StartExe(params_);
        }

        public void CallHTMLSettings()
        {
            string params_ = " -htmlSettings";
            StartExe(params_);
        }

        public void CalliPadSettings()
        {
            string params_ = " -ipadSettings";
            StartExe(params_);
        }

        public void CallRegister()
        {
            string params_ = " -register ";
            StartExe(params_);
        }

        public void CallDwf2Pdf(string inputFileName)
        {
            // Wraps the name in double quotes unless it already starts or ends with one, so a path
            // with spaces reaches the converter as one argument; for example C:\My Files\a.dwf
            // becomes "C:\My Files\a.dwf". The name must be non-empty: indexing [0] on an empty
            // string throws before any process starts, and the same holds for every quoting Call
            // method below.
            if (inputFileName[0] != '\"')
            {
                inputFileName = "\"" + inputFileName;
            }
            if (inputFileName[inputFileName.Length - 1] != '\"')
            {
                inputFileName = inputFileName + "\"";
            }
            string params_ = " -dwf2pdf " + inputFileName;

            StartExe(params_);
        }

        public void CallExportPdf(string inputFileName, bool keepCameras = true)
        {
            if (inputFileName[0] != '\"')
            {
                inputFileName = "\"" + inputFileName;
            }
            if (inputFileName[inputFileName.Length - 1] != '\"')
            {
                inputFileName = inputFileName + "\"";
            }
            string params_ = "";
            // With keepCameras, the same quoted name follows both -pdfexport and -c, e.g.
            // -pdfexport "a.dwf" -c "a.dwf".
            if (keepCameras)
                params_ = " -pdfexport " + inputFileName + " -c " + inputFileName;
            else
                params_ = " -pdfexport " + inputFileName;
            StartExe(params_);
        }

        public void CallImportExport(string inputFile, string outputFile)
        {
            // Each path is quoted on its own, giving -ie "in" "out" with one space between them.
            if (inputFile[0] != '\"')
            {
                inputFile = "\"" + inputFile;
            }
            if (inputFile[inputFile.Length - 1] != '\"')
            {
                inputFile = inputFile + "\"";
            }
            if (outputFile[0] != '\"')
            {
                outputFile = "\"" + outputFile;
            }
            if (outputFile[outputFile.Length - 1] != '\"')
            {
                outputFile = outputFile + "\"";
            }

            string params_ = " -ie " + inputFile + " " + outputFile;

            StartExe(params_);
        }

        public void CallExportFile(string inputFileName)
        {
            if (inputFileName[0] != '\"')
            {
                inputFileName = "\"" + inputFileName;
            }
            if (inputFileName[inputFileName.Length - 1] != '\"')
            {
                inputFileName = inputFileName + "\"";
            }
            
            string params_ = " -extExport " + inputFileName;

            StartExe(params_);
        }

        public void CallExportiPad(string inputFileName)
        {
            if (inputFileName[0] != '\"')
            {
                inputFileName = "\"" + inputFileName;
            }
            if (inputFileName[inputFileName.Length - 1] != '\"')
            {
                inputFileName = inputFileName + "\"";
            }
            string params_ = " -extExportiPad " + inputFileName;

            StartExe(params_);
        }

        public void CallExportHTML(string inputFileName)
        {
            if (inputFileName[0] != '\"')
            {
                inputFileName = "\"" + inputFileName;
            }
            if (inputFileName[inputFileName.Length - 1] != '\"')
            {
                inputFileName = inputFileName + "\"";
            }
            string params_ = " -htmlExport " + inputFileName;

            StartExe(params_);
        }

        public void CallTransferToAlnoNor(string inputFileName)
        {
            if (inputFileName[0] != '\"')
            {
                inputFileName = "\"" + inputFileName;
            }
            if (inputFileName[inputFileName.Length - 1] != '\"')
            {
                inputFileName = inputFileName + "\"";
            }
            string params_ = " -mini " + inputFileName;

            StartExe(params_);
        }

        public void CallLinkWithAlnoNor(string inputFileName)
        {
            if (inputFileName[0] != '\"')
            {
                inputFileName = "\"" + inputFileName;
            }
            if (inputFileName[inputFileName.Length - 1] != '\"')
            {
                inputFileName = inputFileName + "\"";
            }
            // Uses the same -mini switch as CallTransferToAlnoNor, with an added -l flag before
            // the file name.
            string params_ = " -mini -l " + inputFileName;

            StartExe(params_);
        }

        public void CallTransferToBunkspeed(string inputFileName)
        {
            if (inputFileName[0] != '\"')
            {
                inputFileName = "\"" + inputFileName;
            }
            if (inputFileName[inputFileName.Length - 1] != '\"')
            {
                inputFileName = inputFileName + "\"";
            }

            // No switch is passed; the quoted name alone goes to BunkspeedStarter.exe, which
            // StartExe picks instead of the registry-configured program because of the true flag.
            string params_ = " " + inputFileName;

            StartExe(params_, true);
        }

        public string GetValidTempFileName(string baseName = "AlnoNorDWFFile", string fileExt = "dwf")
        {
            // Appends the extension only when baseName has no dot anywhere. AlnoNorDWFFile with
            // dwf gives AlnoNorDWFFile.dwf; a name that already contains a dot is returned
            // unchanged and fileExt is ignored; an empty fileExt leaves a trailing dot. No
            // directory is added and no uniqueness is checked.
            if (!baseName.Contains('.'))
            {
                baseName = baseName + "." + fileExt;
            }
            return baseName;
        }

        //Convert Bitmap to Image
        public BitmapImage Bitmap2BitmapImage(System.Drawing.Bitmap image)
        {
            MemoryStream ms = new MemoryStream();
            // Encodes the bitmap as PNG into memory; Save leaves the position at the end, so it is
            // reset to 0 for the decoder to read from the start.
            image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            ms.Position = 0;

            BitmapImage bitmapImage = new BitmapImage();
            // StreamSource has to be set between BeginInit and EndInit for the image to load from
            // the stream.
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = ms;
            bitmapImage.EndInit();

            return bitmapImage;
        }

        /// <summary>
        /// Returns true when the file is absent, either before or after deletion, and false when it
        /// is held open elsewhere or still exists after File.Delete.
        /// </summary>
        public bool DeleteFile(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return true;
            }
            // IsFileInUse opens the file for writing; an IOException there, such as a sharing
            // violation, makes this return false without attempting the delete.
            if (IsFileInUse(fileName))
            {
                return false;
            }

            File.Delete(fileName);

            if (File.Exists(fileName))
                return false;

            return true;
        }

        #region Private Functions

        CGalsaBex()
        {
        }

        /// <summary>
        /// With isRunningBunkspeed, returns BunkspeedStarter.exe in the executing assembly's
        /// directory without checking that it exists. Otherwise reads the configured value from
        /// HKEY_CURRENT_USER, falls back to HKEY_LOCAL_MACHINE when the subkey or value is missing
        /// there, and returns its string form, or an empty string when neither hive has it.
        /// </summary>
        private string GetExeFileName(bool isRunningBunkspeed = false)
        {
            if (isRunningBunkspeed)
            {
                var location = System.Reflection.Assembly.GetExecutingAssembly().Location;
                var path = Path.GetDirectoryName(location);
                var fullPath = path + "\\BunkspeedStarter.exe";
                return fullPath;
            }
            else
            {
                if (m_registryKeyPath == string.Empty || m_registryKeyPath == null)
                {
                    return string.Empty;
                }

                if (m_registryKeyName == string.Empty || m_registryKeyName == null)
                {
                    return string.Empty;
                }

                RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(m_registryKeyPath);

                if (regKey != null)
                {
                    Object o = regKey.GetValue(m_registryKeyName);
                    // The key is closed before the value is inspected, so it is released whether
                    // or not the value was found.
                    regKey.Close();
                    if (o != null)
                    {
                        return o.ToString();
                    }
                }

                regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(m_registryKeyPath);

                if (regKey != null)
                {
                    Object o = regKey.GetValue(m_registryKeyName);
                    regKey.Close();
                    if (o != null)
                    {
                        return o.ToString();
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reports in-use only for IOException; other exceptions from File.Open, such as access
        /// denied, propagate to the caller. The handle is closed in finally whether or not opening
        /// succeeded.
        /// </summary>
        private bool IsFileInUse(string path)
        {
            FileStream stream = null;
            try
            {
                stream = File.Open(path, FileMode.OpenOrCreate, FileAccess.Write);
            }
            catch (IOException)
            {
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
            return false;
        }
        /// <summary>
        /// Starts the program without waiting and discards every exception, so a missing or failing
        /// executable gives the caller no error; an empty path returns before Process.Start.
        /// </summary>
        private void StartExe(string param, bool isRunningBunkspeed = false)
        {
            try
            {
                string filename = GetExeFileName(isRunningBunkspeed);

                if (filename == string.Empty || filename == null)
                {
                    return;
                }

                Process.Start(filename, param);
            }
            catch (Exception)
            {
            }
        }

        #endregion
    
        /// <summary>
        /// Blocks until the program, run with -version, exits: exit code 1 means JSON support, and
        /// 0 or any other code means none. Unlike StartExe, exceptions from Process.Start are not
        /// caught here.
        /// </summary>
        public bool supportsJSon()
        {
            string filename = GetExeFileName();

            if (filename == string.Empty || filename == null)
            {
                return false;
            }
        
            using (Process run = Process.Start(filename, "-version"))
            {
                run.WaitForExit();
                if (run.ExitCode == 1)
                {
                    return true;
                }
                if (run.ExitCode == 0)
                {
                    return false;
                }
            }
            return false;
        }
    };
};
