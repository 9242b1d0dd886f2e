using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dal.Encryption;
using TorleLio.FS;

namespace TorleLio
{
    /// <summary>
    /// Cliente del programa con el servidor de ficheros (BaseFS.FS): mantiene una carpeta local igual a una del
    /// servidor. Cada carpeta del servidor tiene su lista de ficheros (FicheroLista, líneas "md5 ruta" como md5sum)
    /// y el MD5 de esa lista (FicheroMd5); si el MD5 no cambia no hay nada que recibir.
    /// </summary>
    public class TelmevexFileServer
    {
        public const string FicheroMd5 = "CheckSum.md5";
        public const string FicheroLista = "CheckSum.lst";

        private readonly string CarpetaFileServer;
        private readonly string CarpetaLocal;
        private readonly bool EsBBDD;
        private readonly dbAccess DbCore;

        /// <summary>EsBBDD: la carpeta es la de documentos de la autoescuela (CarpetaFileServer es su BBDD), que se sincroniza en los dos sentidos.</summary>
        public TelmevexFileServer(string CarpetaFileServer, string CarpetaLocal, bool EsBBDD, dbAccess DbCore)
        {
            this.CarpetaFileServer = CarpetaFileServer;
            this.CarpetaLocal = CarpetaLocal;
            this.EsBBDD = EsBBDD;
            this.DbCore = DbCore;
        }

        /// <summary>Ruta de la carpeta en el servidor: los documentos cuelgan de Documentos\BBDD.</summary>
        private string RutaServidor => EsBBDD ? "Documentos\\" + CarpetaFileServer : CarpetaFileServer;

        /// <summary>Recibe lo cambiado en el servidor y envía los ficheros locales que el servidor no tiene; true si algo cambió.</summary>
        public async Task<bool> Sincronizar()
        {
            bool Cambios = await RecibirComun(false, true, null);
            Dictionary<string, string> Servidor = ListaServidor();
            bool Enviados = false;
            foreach (string f in Directory.Exists(CarpetaLocal) ? Directory.GetFiles(CarpetaLocal, "*", SearchOption.AllDirectories) : new string[0])
            {
                string Rel = f.Substring(CarpetaLocal.TrimEnd('\\', '/').Length + 1).Replace('/', '\\');
                if (Rel.Equals(FicheroMd5, StringComparison.OrdinalIgnoreCase) || Rel.Equals(FicheroLista, StringComparison.OrdinalIgnoreCase) || Servidor.ContainsKey(Rel))
                    continue;
                await UploadFileAsync(CarpetaFileServer + "\\" + Rel, File.ReadAllBytes(f), false, DbCore.BBDD, DbCore.Maquina, DbCore.AppVersion.ToString());
                Enviados = true;
            }
            if (Enviados) await BaseFS.FS.UpdateMd5Async(Encryption.EncryptData(CarpetaFileServer));
            return Cambios || Enviados;
        }

        /// <summary>
        /// Recibe del servidor los ficheros que faltan en local y, con SoloCambiados, solo esos y los que tienen otro
        /// contenido (sin él, todos). Borrar quita los locales que el servidor no lista. Los de CarpetaExcluida no se
        /// tocan. True si se recibió o borró algo.
        /// </summary>
        public async Task<bool> RecibirComun(bool Borrar, bool SoloCambiados, string CarpetaExcluida)
        {
            string Md5Servidor = await BaseFS.FS.DownloadFileStringAsync(Encryption.EncryptData(RutaServidor + "\\" + FicheroMd5));
            string Md5Local = Path.Combine(CarpetaLocal, FicheroMd5);
            if (SoloCambiados && File.Exists(Md5Local) && File.ReadAllText(Md5Local).Trim() == (Md5Servidor ?? string.Empty).Trim())
                return false;

            string Lista = await BaseFS.FS.DownloadFileStringAsync(Encryption.EncryptData(RutaServidor + "\\" + FicheroLista));
            Dictionary<string, string> Servidor = LeeLista(Lista);
            string Excluida = string.IsNullOrEmpty(CarpetaExcluida) ? null : CarpetaExcluida.TrimEnd('\\', '/') + "\\";
            bool Cambios = false;
            foreach (KeyValuePair<string, string> kv in Servidor)
            {
                if (Excluida != null && kv.Key.StartsWith(Excluida, StringComparison.OrdinalIgnoreCase)) continue;
                string Local = RutaLocal(kv.Key);
                if (SoloCambiados && File.Exists(Local) && FileLibrary.Md5Fichero(Local).Equals(kv.Value, StringComparison.OrdinalIgnoreCase)) continue;
                DownloadFileResponse r = await BaseFS.FS.DownloadFileAsync(new DownloadFileRequest(Encryption.EncryptData(RutaServidor + "\\" + kv.Key)));
                if (r.DownloadFileResult == null) throw new Exception("El servidor de ficheros no devuelve " + kv.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(Local));
                File.WriteAllBytes(Local, r.DownloadFileResult);
                Cambios = true;
            }
            if (Borrar && Directory.Exists(CarpetaLocal))
            {
                foreach (string f in Directory.GetFiles(CarpetaLocal, "*", SearchOption.AllDirectories))
                {
                    string Rel = f.Substring(CarpetaLocal.TrimEnd('\\', '/').Length + 1).Replace('/', '\\');
                    if (Rel.Equals(FicheroMd5, StringComparison.OrdinalIgnoreCase) || Rel.Equals(FicheroLista, StringComparison.OrdinalIgnoreCase) || Servidor.ContainsKey(Rel)) continue;
                    if (Excluida != null && Rel.StartsWith(Excluida, StringComparison.OrdinalIgnoreCase)) continue;
                    File.Delete(f);
                    Cambios = true;
                }
            }
            Directory.CreateDirectory(CarpetaLocal);
            File.WriteAllText(Path.Combine(CarpetaLocal, FicheroLista), Lista ?? string.Empty);
            File.WriteAllText(Md5Local, Md5Servidor ?? string.Empty);
            return Cambios;
        }

        /// <summary>
        /// Copia los ficheros de la carpeta local (no sus subcarpetas, que copia CheckBin) a la carpeta del
        /// ejecutable, FicheroMd5 el último; false si la carpeta local aún no tiene FicheroMd5.
        /// </summary>
        public bool CopiaEnDirExe()
        {
            string Md5 = Path.Combine(CarpetaLocal, FicheroMd5);
            if (!File.Exists(Md5)) return false;
            foreach (string f in Directory.GetFiles(CarpetaLocal))
            {
                if (f == Md5) continue;
                File.Copy(f, Path.Combine(dbAccess.DirExe, Path.GetFileName(f)), true);
            }
            File.Copy(Md5, Path.Combine(dbAccess.DirExe, FicheroMd5), true);
            return true;
        }

        /// <summary>
        /// Sube Contenido como Fichero (BBDD\ruta, como lo renombran y borran RenameFile y DeleteFile). Un fallo se
        /// registra con RegistraError (Espera: esperando al registro) y, con LanzaExcepcion, se relanza.
        /// </summary>
        public static async Task<bool> UploadFileAsync(string Fichero, byte[] Contenido, bool UpdateMd5, string BBDD, string Maquina, string AppVersion, bool LanzaExcepcion = true, bool Espera = true)
        {
            try
            {
                UploadFileResponse r = await BaseFS.FS.UploadFileAsync(new UploadFileRequest(Encryption.EncryptData(Fichero), Contenido, UpdateMd5));
                if (!r.UploadFileResult) throw new Exception("El servidor de ficheros no ha guardado " + Fichero);
                return true;
            }
            catch (Exception ex)
            {
                Fun.RegistraError("TelmevexFileServer.UploadFileAsync", Fun.RemoveInvalidXmlChars(ex.Message) + Environment.NewLine + Fichero, Fun.RemoveInvalidXmlChars(ex.StackTrace), BBDD, Maquina, AppVersion, false, Espera);
                if (LanzaExcepcion) throw;
                return false;
            }
        }

        private Dictionary<string, string> ListaServidor()
        {
            string Lista = Path.Combine(CarpetaLocal, FicheroLista);
            return LeeLista(File.Exists(Lista) ? File.ReadAllText(Lista) : string.Empty);
        }

        private string RutaLocal(string Rel)
        {
            return Path.Combine(new[] { CarpetaLocal }.Concat(Rel.Split('\\')).ToArray());
        }

        /// <summary>Lista "md5 ruta" (formato md5sum, con "*" opcional delante de la ruta): ruta (separada con \) → md5.</summary>
        public static Dictionary<string, string> LeeLista(string Lista)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string Linea in (Lista ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = Linea.IndexOf(' ');
                if (i <= 0) continue;
                string Ruta = Linea.Substring(i + 1).TrimStart(' ', '*').Replace('/', '\\');
                if (Ruta.Length > 0) d[Ruta] = Linea.Substring(0, i);
            }
            return d;
        }
    }
}
