/*
 * Resolves the QuaveRex subfolder of the machine-wide CommonApplicationData folder and creates it
 * on each access if it is missing. If the check or the creation throws, "." is returned, so
 * callers such as the settings load and save resolve their file against the process's current
 * working directory instead.
 */
using System;
using System.IO;

namespace QuaveRex.EncryptionTool
{
    public class Paths
    {
        public static string ApplicationDataDirectory
        {
            get
            {
                string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string myPath = "QuaveRex";

                string applicationDataDirectory = Path.Combine(programData, myPath);

                try
                {
                    if (!Directory.Exists(applicationDataDirectory))
                    {
                        Directory.CreateDirectory(applicationDataDirectory);
                    }
                }
                catch
                {
                    return ".";
                }

                return applicationDataDirectory;
            }
        }
    }
}
