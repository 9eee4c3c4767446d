using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace SquadLink {
    /// <summary>
    /// One instance per user: a second launch grants the first foreground rights, signals it and
    /// exits without opening a window.
    /// </summary>
    static class Program {
        // Lets the already running instance bring its window to the front when it is signalled.
        [DllImport("user32.dll")]
        static extern bool AllowSetForegroundWindow(int processId);

        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Keyed off the user SID so two people on the same machine don't share one instance.
            string name = @"Local\SquadLink-" + WindowsIdentity.GetCurrent().User.Value;
            // The mutex is not owned at creation. WaitOne(0) decides ownership without blocking.
            using (Mutex mutex = new Mutex(false, name)) {
                // Auto-reset, so each Set wakes the wait callback exactly once.
                using (EventWaitHandle activate = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-Activate")) {
                    bool primary;
                    try {
                        primary = mutex.WaitOne(0);
                    } catch (AbandonedMutexException) {
                        primary = true; // previous instance died without releasing; safe to take over
                    }
                    if (!primary) {
                        Process current = Process.GetCurrentProcess();
                        // Every executable name this app may run under is checked.
                        string[] names = new string[] { "IxdaTor", "SquadLink", "HochuChat" };
                        foreach (string candidate in names) {
                            foreach (Process p in Process.GetProcessesByName(candidate)) {
                                try {
                                    // Scoped to the current session so windows of other
                                    // sessions are not granted foreground rights.
                                    if (p.Id != current.Id && p.SessionId == current.SessionId)
                                        AllowSetForegroundWindow(p.Id);
                                } catch {
                                }
                            }
                        }
                        // Signalled only after foreground rights are granted, so the Activate in
                        // Restore can take focus.
                        activate.Set();
                        return;
                    }
                    try {
                        using (MainWindow window = new MainWindow(args)) {
                            // Create the handle before the wait callback can BeginInvoke onto this form.
                            IntPtr _ = window.Handle;
                            // The wait repeats with no timeout, so every later launch restores the
                            // window.
                            RegisteredWaitHandle wait = ThreadPool.RegisterWaitForSingleObject(
                                activate,
                                delegate(object state, bool timedOut) {
                                    try {
                                        window.BeginInvoke(new Action(window.Restore));
                                    } catch (InvalidOperationException) {
                                        // Invoke before Handle exists / after Dispose; drop the wake-up
                                    }
                                },
                                null, Timeout.Infinite, false);
                            try {
                                Application.Run(window);
                            } finally {
                                // Unregistered before the form is disposed, so no callback queues
                                // work onto a disposed window.
                                wait.Unregister(null);
                            }
                        }
                    } finally {
                        // Released on the same thread that acquired it, as the mutex requires.
                        mutex.ReleaseMutex();
                    }
                }
            }
        }
    }
}
