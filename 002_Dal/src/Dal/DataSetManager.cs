/*
 * Sends every table of a DataSet through IDbAccess.DataSetManager in batches of nRegPorEnvio rows,
 * adds up the counts those calls return, and reports progress to an optional Progreso handler.
 * Before anything is sent, byte[] cells of the first table that hold DBNull are replaced with
 * empty arrays. Pendientes(int) stores the total row count and restarts the clock in tStart.
 * pTiempoRestanteHumano reads both values later to estimate the time left.
 */
using System;
using System.Data;

namespace Dal
{
    public class DataSetManager
    {
        private readonly IDbAccess db;

        /// <summary>
        /// Total rows across all tables, set through Pendientes(int) before the first batch is
        /// sent.
        /// </summary>
        private int nPend;

        private DateTime tStart;

        public ProgresoEventHandler Progreso;

        /// <summary>
        /// Rows per batch. Zero makes the modulo in the batch test throw DivideByZeroException.
        /// </summary>
        private int regPorEnvio = 1000;

        public DataSetManager(IDbAccess MySql)
        {
            db = MySql;
        }

        public int nRegPorEnvio
        {
            get
            {
                return regPorEnvio;
            }
            set
            {
                regPorEnvio = value;
            }
        }

        public int setDataSet(DataSet ds)
        {
            if (ds == null)
            {
                throw new Exception("No ha asignado ningún DataSet");
            }
            if (ds.Tables.Count == 0)
            {
                throw new Exception("Tabla vacía. Informe de los datos");
            }

            // Only the first table's columns are scanned for byte[] type.
            for (var i = 0; i < ds.Tables[0].Columns.Count; i++)
            {
                if (ds.Tables[0].Columns[i].DataType == typeof(byte[]))
                {
                    // Si son null, ponerles un array vacío para que no se convierta en null
                    foreach (DataRow fila in ds.Tables[0].Rows)
                    {
                        if (fila[i] == DBNull.Value)
                        {
                            fila[i] = new byte[0];
                        }
                    }
                }
            }
            int num = 0;
            Pendientes(0);
            foreach (DataTable table in ds.Tables)
            {
                Pendientes(Pendientes() + table.Rows.Count);
            }
            foreach (DataTable table2 in ds.Tables)
            {
                // Clone copies the schema without rows, so each batch table starts empty with the
                // source's columns.
                DataTable table3 = table2.Clone();
                for (var i = 0; i < table2.Rows.Count; i++)
                {
                    table3.ImportRow(table2.Rows[i]);
                    // A batch is sent after every nRegPorEnvio-th row and after the last row. For
                    // example, 2500 rows at 1000 per batch flush at i = 999, 1999 and 2499,
                    // sending 1000, 1000 and 500 rows.
                    if ((i + 1) % nRegPorEnvio == 0 || i == table2.Rows.Count - 1)
                    {
                        var pMensaje = string.Empty;
                        if (Progreso != null)
                        {
                            // Dejo este control por el rendimiento
                            pMensaje = pTiempoRestanteHumano(i);
                        }

                        Progreso?.Invoke(this, i, Pendientes(), pMensaje);
                        var dataSet = new DataSet();
                        // A DataTable can belong to only one DataSet, so each batch gets a fresh
                        // DataSet, and table3 is replaced by a new empty clone after the send.
                        dataSet.Tables.Add(table3);

                        num += db.DataSetManager(dataSet, false);

                        table3 = table2.Clone();
                    }
                }
            }
            Progreso?.Invoke(this, ds.Tables[0].Rows.Count, ds.Tables[0].Rows.Count, string.Empty);
            return num;
        }

        private int Pendientes()
        {
            return nPend;
        }

        private void Pendientes(int p)
        {
            tStart = DateTime.Now;
            nPend = p;
        }

        /// <summary>
        /// Avisará del tiempo restante
        /// </summary>
        private string pTiempoRestanteHumano(int nPend)
        {
            var TranscurridoActual = DateTime.Now - tStart;
            // The parameter is the current row index and hides the field; this.nPend below is the
            // total. A zero index yields no estimate.
            if (nPend == 0)
            {
                return string.Empty;
            }

            // Divides the elapsed time by the rows done and scales it by the total to get the
            // projected full duration. For example, 30 s after 1000 of 4000 rows gives 120 s.
            var segTrans = (decimal)(TranscurridoActual.TotalSeconds / nPend) * this.nPend;
            // The time left is the projected end (tStart plus that duration) minus now. Continuing
            // the example, 120 s projected with 30 s elapsed leaves 90 s, formatted as "1:30".
            var pendSeg = (int)(tStart.AddSeconds((int)segTrans) - DateTime.Now).TotalSeconds;
            var pendMin = pendSeg / 60;
            pendSeg -= pendMin * 60;

            return $"{pendMin}:{pendSeg.ToString().PadLeft(2, '0')}";
        }
    }
}
