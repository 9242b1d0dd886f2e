using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace TorleLio
{
    /// <summary>
    /// Llamadas al sistema operativo: comandos, permisos y formatos regionales.
    /// </summary>
    public static class ApiWindows
    {
        public enum OperatingSystem
        {
            Windows,
            Windows7,
            Linux
        }

        public static OperatingSystem GetOperatingSystem()
        {
            var os = Environment.OSVersion;
            if (os.Platform == PlatformID.Unix || os.Platform == PlatformID.MacOSX) return OperatingSystem.Linux;
            return os.Version.Major == 6 && os.Version.Minor == 1 ? OperatingSystem.Windows7 : OperatingSystem.Windows;
        }

        /// <summary>
        /// Ejecuta el comando con el intérprete del sistema y devuelve su salida; si escribe en la
        /// salida de error y termina con código distinto de 0, lanza una excepción con ese texto.
        /// </summary>
        public static string ExecuteShellCommand(string Comando, string Argumentos)
        {
            var psi = new ProcessStartInfo("cmd.exe", "/S /C \"" + Comando + " " + Argumentos + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var p = Process.Start(psi))
            {
                var error = p.StandardError.ReadToEndAsync();
                string salida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0 && !string.IsNullOrWhiteSpace(error.Result))
                    throw new Exception(error.Result.Trim());
                return salida;
            }
        }

        public static IEnumerable<string> ExecuteList(string Comando, string Argumentos)
        {
            return ExecuteShellCommand(Comando, Argumentos).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Ejecuta el programa elevado (pide permisos de administrador); con wait espera y devuelve el código de salida.
        /// </summary>
        public static int ExecuteShellCommandAdmin(string Fichero, string Argumentos, bool wait, bool show)
        {
            var psi = new ProcessStartInfo(Fichero.Trim('"'), Argumentos)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = show ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
            };
            using (var p = Process.Start(psi))
            {
                if (!wait || p == null) return 0;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static bool IsCurrentUserAdmin()
        {
            using (var id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>Da control total a los usuarios del equipo sobre la clave del registro.</summary>
        public static void GrantFullControlRegKey(string Raiz, string SubClave)
        {
            RegistryHive hive = Raiz == "HKEY_CURRENT_USER" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
            using (var baseKey = RegistryKey.OpenBaseKey(hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
            using (var key = baseKey.OpenSubKey(SubClave, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ChangePermissions | RegistryRights.ReadKey))
            {
                if (key == null) return;
                RegistrySecurity rs = key.GetAccessControl();
                rs.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), RegistryRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                key.SetAccessControl(rs);
            }
        }

        public static string GetSystemLocaleName() => CultureInfo.CurrentCulture.Name;

        public static string GetSystemDateFormat() => CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;

        public static string GetSystemTimeFormat() => CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern;
    }
}
