/*
 * Collects the names of components that could not be written in a process-wide static list. reset
 * empties it, appendFailedComponent adds to it, and checkForNotifications lists every collected
 * name in one message box, showing nothing when the list is empty.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Forms;


using System.Runtime;


namespace JSONExporter
{
    class postexportresultnotifier
    {
        static List<string> badComponents = new List<string>();

        public static void reset()
        {
            badComponents.Clear();
        }

        public static void appendFailedComponent(string componentname)
        {
            badComponents.Add(componentname);
        }

        public static void checkForNotifications()
        {
            if (badComponents.Count > 0)
            {
                MessageBox.Show("Cannot write to file:\n" + String.Join("\n",badComponents.ToArray()));
            }
        }
    }

}
