// Stand-in for the VistaEasy (Duerr / Air Techniques) directory call DDCGetDir. It answers like an
// installed VistaEasy: 16 gives the program folder (the agent's own folder, which holds the
// stand-in VistaScanConfig.exe) and 8 the job folder (%TEMP%\VistaEasy\Jobs). Returns 0 for
// success and 1 for an unknown folder id.
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Acquisition_Agent.Wrappers.VistaScan
{
    public static class VistaEasyWrapper
    {
        public static int DDCGetDir(int folderId, StringBuilder path, IntPtr reserved)
        {
            switch (folderId)
            {
                case 16:
                    path.Append(Application.StartupPath);
                    return 0;
                case 8:
                    path.Append(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "VistaEasy", "Jobs")).FullName);
                    return 0;
                default:
                    return 1;
            }
        }
    }
}
