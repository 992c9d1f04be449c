/*
 * Prepares the WebView2 libraries at run time. It writes the two embedded managed WebView2
 * assemblies and the native loader that matches the process bitness into a folder. That folder is
 * under LocalAppData when possible, and otherwise it is the executable's folder. An
 * AssemblyResolve handler then loads the managed assemblies from that folder, and SetDllDirectory
 * adds it to the native DLL search path. Init does its work once, and Ready and Error report the
 * stored outcome to callers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NorvaNex
{
    /// <summary>
    /// Готовит встроенный браузер: распаковывает сборки WebView2 и загрузчик из ресурсов
    /// и подключает их к процессу.
    /// </summary>
    internal static class Wv2
    {
        /// <summary>
        /// Once _started is set, every later Init call returns the cached _ready, even after a
        /// failure, so there is no retry within the process.
        /// </summary>
        private static bool _started;
        private static bool _ready;
        private static string _dir;
        /// <summary>
        /// Keeps OnResolve from being subscribed more than once.
        /// </summary>
        private static bool _resolverAdded;
        private static string _error = "";

        /// <summary>
        /// Adds a folder to the process's native DLL search path so that WebView2Loader.dll can be
        /// found there.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetDllDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        public static bool Ready { get { return _ready; } }

        public static string Error { get { return _error; } }

        public static bool Init()
        {
            if (_started) return _ready;
            _started = true;
            try
            {
                if (!_resolverAdded)
                {
                    _resolverAdded = true;
                    AppDomain.CurrentDomain.AssemblyResolve += OnResolve;
                }

                // Сначала пробуем свою папку в LocalAppData, затем папку программы.
                string dir = Path.Combine(Environment.GetFolderPath(
                                 Environment.SpecialFolder.LocalApplicationData), "JalreLix", "wv2");
                // If writing to the LocalAppData folder fails, the same files are extracted next
                // to the executable instead.
                if (!ExtractAll(dir))
                {
                    string exeDir = Path.GetDirectoryName(Application.ExecutablePath);
                    // Returning here leaves _ready false and keeps the message that ExtractAll
                    // stored in _error.
                    if (string.IsNullOrEmpty(exeDir) || !ExtractAll(exeDir))
                        return false;
                    dir = exeDir;
                }
                _dir = dir;

                try
                {
                    // A failure here is only recorded in _error; Init still reports Ready as true.
                    if (!SetDllDirectory(dir))
                        _error = "SetDllDirectory: код " + Marshal.GetLastWin32Error();
                }
                catch { }

                _ready = true;
            }
            catch (Exception e)
            {
                _error = e.Message;
                _ready = false;
            }
            return _ready;
        }

        private static Assembly OnResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Until Init has chosen a folder, the handler declines, and the load fails as it
                // would without the handler.
                if (_dir == null) return null;
                // AssemblyName strips version, culture and key token, so only the simple name is
                // matched against a .dll file in _dir.
                string name = new AssemblyName(args.Name).Name;
                if (name.StartsWith("Microsoft.Web.WebView2", StringComparison.OrdinalIgnoreCase))
                {
                    string path = Path.Combine(_dir, name + ".dll");
                    if (File.Exists(path)) return Assembly.LoadFrom(path);
                }
            }
            catch { }
            return null;
        }

        private static bool ExtractAll(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                if (!Extract("NorvaNex.wv2.Core.dll", "Microsoft.Web.WebView2.Core.dll", dir)) return false;
                if (!Extract("NorvaNex.wv2.WinForms.dll", "Microsoft.Web.WebView2.WinForms.dll", dir)) return false;
                // An 8-byte IntPtr means a 64-bit process, which needs the 64-bit native loader.
                string loader = IntPtr.Size == 8 ? "NorvaNex.wv2.Loader64.dll" : "NorvaNex.wv2.Loader32.dll";
                if (!Extract(loader, "WebView2Loader.dll", dir)) return false;
                // Clears any error left by a failed attempt in the first folder once the fallback
                // folder succeeds.
                _error = "";
                return true;
            }
            catch (Exception e)
            {
                _error = e.Message;
                return false;
            }
        }

        /// <summary>Записывает ресурс в файл, если файла нет или его размер отличается.</summary>
        private static bool Extract(string resName, string fileName, string dir)
        {
            // An existing file is treated as current when its length matches the resource; its
            // content is not compared.
            string target = Path.Combine(dir, fileName);
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
            {
                if (s == null)
                {
                    _error = "не найден ресурс " + resName;
                    return false;
                }

                long length = s.Length;
                try
                {
                    if (File.Exists(target) && new FileInfo(target).Length == length) return true;
                }
                catch { }

                // Stream.Read may return fewer bytes than requested, so the loop keeps reading
                // until the buffer is full or the stream stops returning data.
                byte[] data = new byte[length];
                int total = 0;
                while (total < data.Length)
                {
                    int n = s.Read(data, total, data.Length - total);
                    if (n <= 0) break;
                    total += n;
                }
                // A short read is reported as an error instead of writing an incomplete DLL to
                // disk.
                if (total != data.Length)
                {
                    _error = "не удалось прочитать ресурс " + resName;
                    return false;
                }
                File.WriteAllBytes(target, data);
            }
            return true;
        }
    }
}
