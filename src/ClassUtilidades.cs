using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ClienteMiderio
{
    class ClassUtilidades
    {
        // A folder that does not exist has no files waiting.
        public static bool HasFilesInFolder(string path)
        {
            return Directory.Exists(path) && Directory.EnumerateFiles(path).Any();
        }

        /// <summary>
        /// Sends the PDF to the default printer: the shell's "print" verb on Windows, `lp` on
        /// Unix, where Mono has no such verb.
        /// </summary>
        public static void PrintPDF(string path)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                Process.Start("lp", "\"" + path.Replace('\\', Path.DirectorySeparatorChar) + "\"");
            }
            else
            {
                ProcessStartInfo info = new ProcessStartInfo(path);
                info.Verb = "print";
                info.CreateNoWindow = true;
                info.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(info);
            }
        }
    }
}
