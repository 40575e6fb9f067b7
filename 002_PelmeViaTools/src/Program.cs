/*
 * Starts the program in one of two modes. With "--remote-helper" followed by at least two more
 * arguments, it attaches to the input desktop and runs RemoteInteractiveHost with those two
 * values, skipping the single-instance check. Otherwise a named mutex in the session's Local
 * namespace limits the program to one instance. Error reporting for the UI thread is then routed
 * to Ui.ShowError. The program checks that the non-framework libraries exist beside the
 * executable, then runs MainForm inside EndpointApplicationContext and passes whether "--tray" was
 * given.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using PelmeVia.Licensing;

namespace PelmeVia.Tools
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // The first argument is compared case-insensitively. "--REMOTE-HELPER a b" qualifies,
            // but "--remote-helper a" falls through to normal startup.
            if (args != null && args.Length >= 3 && string.Equals(args[0], "--remote-helper", StringComparison.OrdinalIgnoreCase))
            {
                RemoteInteractiveHost.AttachToInputDesktop();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                LanguageManager.Initialize();
                RemoteInteractiveHost.Run(args[1], args[2]);
                return;
            }

            bool created;
            // With initiallyOwned true, created comes back false when another process in the same
            // session already holds this name.
            using (Mutex singleInstance = new Mutex(true, "Local\\PelmeVia.LSTools.Application.v1", out created))
            {
                if (!created)
                {
                    MessageBox.Show(LanguageManager.Translate("LSTools уже запущен."), "LSTools", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                LanguageManager.Initialize();
                // CatchException sends UI-thread exceptions to the ThreadException handler below
                // instead of ending the process.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (sender, e) => Ui.ShowError(null, e.Exception);
                try
                {
                    RunApplication(args);
                }
                catch (FileNotFoundException missing)
                {
                    string fileName = string.IsNullOrWhiteSpace(missing.FileName) ? "неизвестный файл" : Path.GetFileName(missing.FileName);
                    MessageBox.Show(LanguageManager.Translate("Не найден обязательный компонент LSTools: " + fileName + Environment.NewLine + Environment.NewLine + "Полностью распакуйте ZIP в отдельную папку и не удаляйте DLL-файлы, находящиеся рядом с LSTools.exe."), "LSTools", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (Exception exception)
                {
                    Ui.ShowError(null, exception);
                }
                // Keeps the mutex reachable, and so held, until the application loop has returned.
                GC.KeepAlive(singleInstance);
            }
        }

        /// <summary>
        /// A separate, non-inlined method means JIT-compiling it, which can require loading
        /// referenced libraries, happens inside Main's try block where FileNotFoundException is
        /// caught.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunApplication(string[] args)
        {
            VerifyPortableDependencies();
            // Tray mode is chosen if "--tray" appears at any position, in any case.
            Application.Run(new EndpointApplicationContext(new MainForm(), HasArgument(args, "--tray")));
        }

        private static bool HasArgument(string[] args, string expected)
        {
            if (args == null) return false;
            foreach (string argument in args)
            {
                if (string.Equals(argument, expected, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Each referenced assembly is expected as name.dll in the base directory; a reference
        /// named Lib is looked up as Lib.dll. The first one missing throws, carrying its full path
        /// as FileName.
        /// </summary>
        private static void VerifyPortableDependencies()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            foreach (AssemblyName reference in Assembly.GetExecutingAssembly().GetReferencedAssemblies())
            {
                string name = reference.Name;
                // mscorlib, System and every System.* reference are skipped, so only the remaining
                // referenced libraries are checked on disk.
                if (string.Equals(name, "mscorlib", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "System", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("System.", StringComparison.OrdinalIgnoreCase)) continue;
                string libraryPath = Path.Combine(baseDirectory, name + ".dll");
                if (!File.Exists(libraryPath))
                    throw new FileNotFoundException("Не найден обязательный компонент " + name + ".dll.", libraryPath);
            }
        }
    }
}
