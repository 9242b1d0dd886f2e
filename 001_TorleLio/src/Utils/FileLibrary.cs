using System;
using System.IO;
using System.Linq;

namespace TorleLio
{
    /// <summary>Operaciones de ficheros y carpetas locales.</summary>
    public static class FileLibrary
    {
        /// <summary>True si las dos carpetas tienen los mismos ficheros (rutas relativas, tamaño y MD5), subcarpetas incluidas.</summary>
        public static bool CompareDirs(string Dir1, string Dir2)
        {
            if (!Directory.Exists(Dir1) || !Directory.Exists(Dir2)) return false;
            string[] f1 = Relativos(Dir1);
            string[] f2 = Relativos(Dir2);
            if (!f1.SequenceEqual(f2, StringComparer.OrdinalIgnoreCase)) return false;
            foreach (string f in f1)
            {
                FileInfo a = new FileInfo(Path.Combine(Dir1, f));
                FileInfo b = new FileInfo(Path.Combine(Dir2, f));
                if (a.Length != b.Length || Md5Fichero(a.FullName) != Md5Fichero(b.FullName)) return false;
            }
            return true;
        }

        /// <summary>Copia la carpeta Origen, con sus subcarpetas, en Destino; los ficheros existentes se reemplazan solo con Sobrescribir.</summary>
        public static void CopyDirectory(string Origen, string Destino, bool Sobrescribir)
        {
            Directory.CreateDirectory(Destino);
            foreach (string f in Directory.GetFiles(Origen))
            {
                string d = Path.Combine(Destino, Path.GetFileName(f));
                if (Sobrescribir || !File.Exists(d)) File.Copy(f, d, true);
            }
            foreach (string dir in Directory.GetDirectories(Origen))
                CopyDirectory(dir, Path.Combine(Destino, Path.GetFileName(dir)), Sobrescribir);
        }

        /// <summary>True si Url es la ruta de un fichero local (C:\..., file://...), no una dirección web.</summary>
        public static bool IsLocalFilePath(string Url)
        {
            return !string.IsNullOrEmpty(Url) && Uri.TryCreate(Url, UriKind.Absolute, out Uri u) && u.IsFile;
        }

        /// <summary>MD5 en hexadecimal (minúsculas) del contenido del fichero.</summary>
        public static string Md5Fichero(string Fichero)
        {
            return Dal.DbBase.GetMD5(File.ReadAllBytes(Fichero));
        }

        private static string[] Relativos(string Dir)
        {
            return Directory.GetFiles(Dir, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(Dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }
}
