using System;
using System.IO;
using System.Windows.Forms;

namespace KeyBox
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            using (var updater = new AutoUpdater())
            {
                var form = new Form { Text = "KeyBox" };
                // The helper's relaunch counts the update as failed unless this file appears.
                if (args.Length == 2 && args[0] == "/update-ready")
                    form.Shown += (sender, e) => File.WriteAllText(args[1], "");
                Application.Run(form);
                // A staged update is handed to the helper, which waits for this process to exit.
                updater.Apply();
            }
        }
    }
}
