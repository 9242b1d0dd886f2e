using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Dal.Utilidades
{
    /// <summary>Serializa objetos (DataTable, DataSet, bool[,]...) con BinaryFormatter, y al revés.</summary>
    public static class Gzip
    {
        public static byte[] SerielizeObject(object Objeto)
        {
            using (var ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, Objeto);
                return ms.ToArray();
            }
        }

        public static object DesserielizeObject(byte[] Datos)
        {
            using (var ms = new MemoryStream(Datos))
            {
                return new BinaryFormatter().Deserialize(ms);
            }
        }
    }
}
