using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace Ralvelia.Services
{
    /// <summary>
    /// Quản lý startup entries trong Windows Registry
    /// Không yêu cầu quyền Administrator
    /// </summary>
    public class StartupManager
    {
        /// <summary>
        /// Per-user Run key under HKCU, so writing here needs no elevation and only affects the
        /// current Windows account.
        /// </summary>
        private const string REGISTRY_KEY_PATH = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// This is the value name inside the Run key; Enable, Disable, IsStartupEnabled and
        /// GetCurrentStartupCommand must all use the same name or they will disagree about the
        /// state.
        /// </summary>
        private const string APP_NAME = "Jalnoro";

        /// <summary>
        /// Bật chạy cùng Windows
        /// </summary>
        /// <param name="startMinimized">Khởi động minimized vào tray</param>
        /// <returns>True nếu thành công</returns>
        public static bool EnableStartup(bool startMinimized = true)
        {
            try
            {
                // Opened writable because SetValue follows; a null key means the Run key is
                // missing and nothing is created here.
                using var regKey = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, true);
                if (regKey == null)
                    return false;

                // An empty path would register a command that launches nothing, so enabling fails
                // instead.
                var executablePath = GetExecutablePath();
                if (string.IsNullOrEmpty(executablePath))
                    return false;

                // Tạo command với flag minimized nếu cần
                var commandPath = startMinimized ? $"\"{executablePath}\" --minimized" : $"\"{executablePath}\"";

                // The path is quoted so a folder with spaces still parses as one executable;
                // writing again overwrites the previous command, so switching the minimized flag
                // is just another Enable call.
                regKey.SetValue(APP_NAME, commandPath, RegistryValueKind.String);
                return true;
            }
            catch (Exception)
            {
                // Any registry or security failure turns into false; callers get no detail about
                // the cause.
                return false;
            }
        }

        /// <summary>
        /// Tắt chạy cùng Windows
        /// </summary>
        /// <returns>True nếu thành công</returns>
        public static bool DisableStartup()
        {
            try
            {
                using var regKey = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, true);
                if (regKey == null)
                    return false;

                // Kiểm tra tồn tại trước khi xóa
                if (regKey.GetValue(APP_NAME) != null)
                {
                    // The second argument false keeps DeleteValue from throwing if the value
                    // disappears between the check and the delete.
                    regKey.DeleteValue(APP_NAME, false);
                }

                // Returns true when the value was already absent, so disabling twice still reports
                // success.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Kiểm tra trạng thái startup hiện tại
        /// </summary>
        /// <returns>True nếu đã bật startup</returns>
        public static bool IsStartupEnabled()
        {
            try
            {
                using var regKey = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, false);
                if (regKey == null)
                    return false;

                // Only the presence of the value is checked, not whether its path still points at
                // this executable.
                return regKey.GetValue(APP_NAME) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Toggle startup state (bật/tắt)
        /// </summary>
        /// <returns>True nếu thực hiện thành công theo mong muốn</returns>
        public static bool ToggleStartup()
        {
            // Reads then writes without a lock, so two concurrent toggles can both see the same
            // state.
            if (IsStartupEnabled())
            {
                return DisableStartup();
            }
            else
            {
                // Toggling on always uses the default startMinimized = true.
                return EnableStartup();
            }
        }

        /// <summary>
        /// Lấy đường dẫn executable hiện tại
        /// </summary>
        /// <returns>Đường dẫn full của executable</returns>
        private static string GetExecutablePath()
        {
            try
            {
                // Dùng ProcessPath trước
                var processModulePath = Environment.ProcessPath;
                // ProcessPath is the running host executable; the File.Exists check rejects a path
                // that no longer exists on disk.
                if (!string.IsNullOrEmpty(processModulePath) && File.Exists(processModulePath))
                {
                    return processModulePath;
                }

                // Fallback: Dùng Assembly location
                var assemblyPath = Assembly.GetExecutingAssembly().Location;
                // Location is empty for single-file bundles, which is why this branch can be
                // skipped entirely.
                if (!string.IsNullOrEmpty(assemblyPath))
                {
                    // Chuyển .dll thành .exe (self-contained)
                    if (assemblyPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    {
                        // For example, app.dll becomes app.exe next to it; this is accepted only
                        // if that .exe actually exists.
                        assemblyPath = Path.ChangeExtension(assemblyPath, ".exe");
                    }
                    
                    if (File.Exists(assemblyPath))
                    {
                        return assemblyPath;
                    }
                }

                // Cuối cùng: fallback về MainModule của process hiện tại
                return Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
            }
            catch (Exception)
            {
                // Empty string is the failure signal that EnableStartup checks for.
                return string.Empty;
            }
        }

        /// <summary>
        /// Lấy command line hiện tại trong registry (nếu tồn tại)
        /// </summary>
        /// <returns>Command line hoặc null</returns>
        public static string? GetCurrentStartupCommand()
        {
            try
            {
                using var regKey = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, false);
                // Null when the key or the value is missing; the stored text includes the quotes
                // and any --minimized flag.
                return regKey?.GetValue(APP_NAME)?.ToString();
            }
            catch
            {
                return null;
            }
        }
    }
}
