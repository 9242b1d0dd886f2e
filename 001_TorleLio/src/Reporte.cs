using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace TorleLio
{
    /// <summary>Informes de la máquina para el servidor de ficheros.</summary>
    public static class Reporte
    {
        /// <summary>
        /// Informe de la instalación local (bases locales y sus tamaños, espacio libre) que se sube al servidor de
        /// ficheros como BBDD\Informes\Maquina.txt; un fallo de subida queda registrado, sin excepción.
        /// </summary>
        public static async Task GenerarInformeAsync(string BBDD, string Maquina)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Máquina: " + Maquina);
            sb.AppendLine("Fecha: " + Ahora.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Versión: " + typeof(Reporte).Assembly.GetName().Version);
            if (Directory.Exists(dbAccess.DirAppData))
            {
                foreach (string f in Directory.GetFiles(dbAccess.DirAppData, "*.mdf"))
                    sb.AppendLine("BBDD local: " + Path.GetFileNameWithoutExtension(f) + " " + new FileInfo(f).Length / 1048576 + " MB");
                sb.AppendLine("Libre: " + new DriveInfo(Path.GetPathRoot(dbAccess.DirAppData)).AvailableFreeSpace / 1048576 + " MB");
            }
            await TelmevexFileServer.UploadFileAsync(BBDD + "\\Informes\\" + Maquina + ".txt", Encoding.UTF8.GetBytes(sb.ToString()), false, BBDD, Maquina, typeof(Reporte).Assembly.GetName().Version.ToString(), false);
        }
    }
}
