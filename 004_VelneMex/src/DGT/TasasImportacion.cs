using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using static VelneMex.Controles.Base;

namespace VelneMex.DGT
{
    /// <summary>
    /// Importa las tasas de la DGT de un fichero XML: cada fila de la primera tabla que tenga una columna
    /// de número de tasa da de alta ese número si aún no está en Tasas.
    /// </summary>
    public static class TasasImportacion
    {
        public static void Abre(string Fichero)
        {
            try
            {
                DataSet ds = new DataSet();
                ds.ReadXml(Fichero);
                DataTable dt = ds.Tables.Cast<DataTable>().FirstOrDefault(t => ColumnaNumero(t) != null);
                if (dt == null)
                {
                    Alertas.Toast("El fichero no contiene números de tasa", Controles.ToastTipos.Warning);
                    return;
                }
                DataColumn col = ColumnaNumero(dt);
                List<string> numeros = dt.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[col]).Trim()).Where(n => n != string.Empty).Distinct().ToList();
                int altas = DbCore.ImportaTasas(numeros);
                Alertas.Toast("Tasas importadas: " + altas + " de " + numeros.Count, Controles.ToastTipos.Success);
            }
            catch (Exception e)
            {
                Alertas.Toast(e);
            }
        }

        private static DataColumn ColumnaNumero(DataTable dt)
        {
            return dt.Columns.Cast<DataColumn>().FirstOrDefault(c => c.ColumnName.Equals("TasNumero", StringComparison.OrdinalIgnoreCase)
                || c.ColumnName.IndexOf("numero", StringComparison.OrdinalIgnoreCase) >= 0 && c.ColumnName.IndexOf("tasa", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
