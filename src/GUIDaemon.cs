/*
 * Runs a Daemon as a system-tray application whose settings all come from the application config.
 * Main builds the tray icon and its menu, opens the log writer, creates the shared static daemon,
 * starts its Run loop on a worker thread, optionally starts polling, then blocks in the message
 * loop. When Exit ends the loop, Main stops the daemon, waits for the worker thread, closes the
 * log and removes the icon.
 */
using System;
using System.Configuration;
using System.Windows.Forms;
using System.Threading;
using System.IO;

namespace SmartDaemon {
	class GUIDaemon {
		static Daemon daemon;

		// This is the main Windows entry point
		[STAThread]
		static void Main() {
            NotifyIcon icon = new NotifyIcon();
            icon.Icon = new System.Drawing.Icon("GUIDaemon.ico");
            icon.Text = ConfigurationManager.AppSettings["ServiceName"];
            
            // Add a "Force Check" and an "Exit" item
            MenuItem check = new MenuItem("Force Check", new EventHandler(OnCheck));
            MenuItem exit = new MenuItem("Exit", new EventHandler(OnExit));
            icon.ContextMenu = new ContextMenu(new MenuItem[] {check, exit});
            
            icon.Visible = true;

            String loggingPath = ConfigurationManager.AppSettings["Logfile"];
            StreamWriter loggingStream = new StreamWriter(loggingPath);
            // *** Important: Enable autoflushing
            loggingStream.AutoFlush = true;

            int logLevel;
            try {
                logLevel = int.Parse(
                    ConfigurationManager.AppSettings["Loglevel"]);
            } catch {
                // A missing or non-numeric Loglevel setting falls back to level 2.
                logLevel = 2;
            }

            daemon = new Daemon(ConfigurationManager.AppSettings["Path"],
                    ConfigurationManager.AppSettings["Suffix"],
                    ConfigurationManager.AppSettings["Program"],
                    int.Parse(ConfigurationManager.AppSettings["Parallel"]),
                    loggingStream,
                    logLevel
                   );
            
            Thread thread = new Thread(new ThreadStart(daemon.Run));
            thread.Start();
            
            // Polling stays off when the Poll setting is missing, unparsable, zero or negative;
            // the empty catch also swallows any exception thrown by Poll.
            try {
                int pollInterval = 
                  int.Parse(ConfigurationManager.AppSettings["Poll"]);
                if (pollInterval > 0) {
                  daemon.Poll(pollInterval);
                }
            } catch {}

            icon.BalloonTipText =
                ConfigurationManager.AppSettings["ServiceName"] + " started.";
            icon.ShowBalloonTip(2000);
            
            // Blocks until the Exit handler calls Application.Exit, so the shutdown steps below
            // run only after that.
            Application.Run();
            daemon.Stop();
            // The log writer is closed only after the worker thread has finished.
            thread.Join();
            loggingStream.Close();
            
            // WinForms application eats Process::exit,
            // so kill off the icon manually.
            icon.Dispose();
		}

        private static void OnExit(Object obj, EventArgs e) {
            Application.Exit();
            // Dispose runs here, before Main leaves Application.Run and calls Stop.
            daemon.Dispose();
        }

        private static void OnCheck(Object obj, EventArgs e) {
            // Runs on the UI thread while the worker thread's Run loop keeps going.
            daemon.CheckDirectory();
        }
	}
}
