using System;
using System.IO;
using System.Windows.Forms;
using BitFactory.Logging;
using Microsoft.Win32;

namespace Acquisition_Agent
{
    public static class Program
    {
        public static CompositeLogger Logger;
        public static MainForm MainForm;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Logger = new CompositeLogger(Path.Combine(AgentSettings.AppDataPath, $"Acquisition Agent_{DateTime.Now:yyyy_dd_MM}.txt"));
            Logger.LogInfo($"Acquisition Agent {Application.ProductVersion} starting.");

            // The server runs secure (wss) when its certificate is installed beside the agent.
            var secure = File.Exists(Path.Combine(Application.StartupPath, "AcquisitionAgent.pfx"));
            using (MainForm = new MainForm(secure))
            {
                // The server follows the active console session.
                SystemEvents.SessionSwitch += (sender, e) => MainForm.UpdateWebSocketServer();

                Application.Run(MainForm);
            }
        }
    }
}
