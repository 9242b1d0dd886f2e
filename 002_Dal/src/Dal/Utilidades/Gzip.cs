using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;

namespace Dal.Utilidades
{
    /// <summary>Serializa objetos (DataTable, DataSet...) en binario comprimido con GZip, y al revés.</summary>
    public static class Gzip
    {
        public static byte[] SerielizeObject(object Objeto)
        {
            using (var ms = new MemoryStream())
            {
                using (var gz = new GZipStream(ms, CompressionMode.Compress))
                {
                    new BinaryFormatter().Serialize(gz, Objeto);
                }
                return ms.ToArray();
            }
        }

        public static object DesserielizeObject(byte[] Datos)
        {
            using (var gz = new GZipStream(new MemoryStream(Datos), CompressionMode.Decompress))
            {
                return new BinaryFormatter().Deserialize(gz);
            }
        }
    }
}
