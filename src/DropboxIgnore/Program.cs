/*
 * Runs the app as one instance per session: a second launch signals the first to show itself and
 * exits, while the first picks a root folder, runs the context and passes each show signal to it
 * from a background thread.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace DropboxIgnore {
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            bool startHidden = false;
            string folderArg = null;
            foreach (string a in args) {
                // Any argument that is not a tray switch becomes the folder, so with several the
                // last one wins.
                if (a.Equals("/tray", StringComparison.OrdinalIgnoreCase) || a.Equals("-tray", StringComparison.OrdinalIgnoreCase))
                    startHidden = true;
                else
                    folderArg = a;
            }
            bool created;
            Mutex mutex = new Mutex(true, "Local\\DropboxIgnore_SingleInstance", out created);
            EventWaitHandle showEvt = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\DropboxIgnore_Show");
            if (!created) {
                // A tray launch of a second instance exits without showing the first.
                if (!startHidden) showEvt.Set();
                return;
            }
            try { Native.SetProcessDPIAware(); } catch { }
            Localization.Apply(Settings.LoadLang());
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A folder argument comes before the saved root, which comes before detection; each is
            // used only when the earlier one is null.
            string root = folderArg ?? Settings.LoadRoot() ?? Settings.DetectDropbox();
            AppContext ctx = new AppContext(root, startHidden);
            Thread waiter = new Thread(delegate () {
                while (showEvt.WaitOne()) ctx.InvokeShow();
            });
            waiter.IsBackground = true;
            waiter.Start();
            Application.Run(ctx);
            // Keeps the mutex reachable until the message loop ends, so the single-instance claim
            // holds for the whole run.
            GC.KeepAlive(mutex);
        }
    }
}
