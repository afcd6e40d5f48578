using System;
using System.Windows.Forms;

namespace BrimeTix
{
    internal static class Program
    {
        /// <summary>/refresh is what Copy.ScheduleDaily gives the scheduled task: the refresh runs with no window.</summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            if (args.Length > 0 && string.Equals(args[0], "/refresh", StringComparison.OrdinalIgnoreCase))
            {
                // The exit code tells the task scheduler that the refresh stopped; the log tells the user why.
                try { Copy.Refresh(Settings.Load(), Folder.Log); return 0; }
                catch (Exception ex) { Folder.Log("Refresh stopped: " + ex.Message); return 1; }
            }
            Application.EnableVisualStyles();
            Application.Run(new BridgeForm());
            return 0;
        }
    }
}
