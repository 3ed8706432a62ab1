/*
 * Helpers for launching pages or programs and for bringing an already running instance of this
 * admin tool to the front through user32 calls. FindRunningProcess scans all processes for another
 * one whose main module name contains this assembly's name. OpenStartedMainWindow then locates a
 * top-level window by its exact title text, maximizes it and gives it focus. App startup uses them
 * in that order when it did not create the single-instance mutex. A static handle field is shared
 * by the window enumeration callback and the routine that drives it.
 */
using System;
using System.Text;
using Alnotor.Requirements;
using System.Windows;
using System.Diagnostics;
using Microsoft.Win32;
using Alnotor.Infrastructure.CertManager;
using Alnotor.MobileSMARTS;
using System.ServiceProcess;
using System.Reflection;
using Alnotor.Infrastructure;
using System.Runtime.InteropServices;

namespace Alnotor.MobileSMARTS.ServerAdmin
{
    public class Utils
    {
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "EnumThreadWindows")]
        private static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);

        private delegate bool EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetWindowText")]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);


        public static void OpenPage(string url, string args = "")
        {
            try
            {
                ProcessStartInfo psi = null;
                // A target ending in "exe" is started directly with the given arguments; anything
                // else is wrapped in quotes and passed to explorer.exe, so a path containing
                // spaces stays one argument.
                if (url.EndsWith("exe"))
                {
                    psi = new ProcessStartInfo(url, args);
                }
                else
                {
                    if (!url.StartsWith("\""))
                        url = "\"" + url;

                    if (!url.EndsWith("\""))
                        url = url + "\"";

                    psi = new ProcessStartInfo("explorer.exe", url);
                }

                // Launch failures are swallowed, so the caller gets no sign that nothing opened.
                Process.Start(psi);
            }
            catch
            {
            }
        }

        public static Process FindRunningProcess()
        {
            Process[] processes = Process.GetProcesses();
            Process theSelfProcess = Process.GetCurrentProcess();
            // The assembly name is matched as a substring of each module file name, so the
            // executable file name only has to contain it.
            String currentFilename = typeof(Utils).Assembly.GetName().Name;

            foreach (Process proc in processes)
            {
                var found = false;
                try
                {
                    // Reading MainModule can throw for processes that cannot be inspected; the
                    // empty catch below simply skips those.
                    if (proc.MainModule == null)
                        continue;

                    if (proc.Id == theSelfProcess.Id)
                        continue;

                    if (string.IsNullOrEmpty(proc.MainModule.ModuleName)) continue;
                    if (proc.MainModule.ModuleName.IndexOf(currentFilename) >= 0)
                    {
                        found = true;
                        // The matching process is returned undisposed for the caller to use; the
                        // finally block disposes every other process object.
                        return proc;
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (!found)
                        proc.Dispose();
                }
            }

            return null;
        }

        static IntPtr _foundedMainWindowPtr = IntPtr.Zero;


        private static void EnumerateProcessWindowHandles(Process proc, EnumThreadDelegate visitFunc)
        {
            foreach (ProcessThread thread in proc.Threads)
            {
                EnumThreadWindows(thread.Id, visitFunc, IntPtr.Zero);
                // Enumeration stops after the first thread whose windows produced a match, which
                // EnumCheckProc signals by setting the shared handle.
                if (_foundedMainWindowPtr != IntPtr.Zero)
                    break;
            }
        }

        private static bool EnumCheckProc(IntPtr hWnd, IntPtr lParam)
        {
            Log.Write(hWnd.ToString());

            StringBuilder sb = new StringBuilder(128);
            // Titles longer than the 128-character buffer are truncated, which still allows a
            // substring match on the expected title.
            GetWindowText(hWnd, sb, sb.Capacity);
            if (sb.ToString().IndexOf("Администрирование серверов Mobile SMARTS") >= 0)
            {
                _foundedMainWindowPtr = hWnd;
                // Returning false ends EnumThreadWindows early once the title is found.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Пытается найти запущеной окно и вывести его наверх (максимизировать)
        /// Возвращает true, если успешно.
        /// </summary>
        public static bool OpenStartedMainWindow(Process proc)
        {
            // The lookup uses the exact window title alone, with no class name, among top-level
            // windows.
            IntPtr mainWnd = FindWindow(null, "Администрирование серверов Mobile SMARTS");
            if (mainWnd == IntPtr.Zero)
                return false;

            // 3 is SW_MAXIMIZE, so the window is maximized before it is brought to the foreground.
            ShowWindow(mainWnd, 3);
            SetForegroundWindow(mainWnd);

            return true;
        }

   
    }
}
