/*
 * Splits "RelacionClientesCompleto" into four print tables: Nuevos and Repetidores, decided by
 * whether ReCRTECode is 'N'. Each comes in a version limited to Selected rows and a "Completo"
 * version with all matching rows. Every table is padded with blank rows up to "minrows", numbered
 * in _nRow from 1, and sorted by surname and name when "procode" is 8. Boolean Anexo fields in the
 * form row then report which tables hold more rows than minrows.
 */
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;

namespace VelneMex.Impresion
{
    [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = false)]
    public partial class FormTeoricoNuevoRepetidor : BaseForm
    {
        public FormTeoricoNuevoRepetidor()
        {
            InitializeComponent();
        }

        protected override async Task BaseLoaded()
        {
            await base.BaseLoaded();

            #region Si tenemos un MinRows podemos crear el datatable "RelacionClientes" con MinRows registros

            // A missing "minrows" means 0, so no padding rows are added and any data row sets its
            // Anexo flag.
            int minRows = 0;
            if (mPreImpresion.ReporteParams.ContainsKey("minrows"))
                minRows = Convert.ToInt32(mPreImpresion.ReporteParams["minrows"]);

            // A procode of 8 sorts every table by first surname, second surname and name, while
            // any other value keeps the source order.
            int proCode = 0;
            if (mPreImpresion.ReporteParams.ContainsKey("procode"))
                proCode = Convert.ToInt32(mPreImpresion.ReporteParams["procode"]);

            DataSet ds = PreImpresion.Current.ds;
            // All four tables are cloned from this one, so they share its schema, including the
            // _nRow and Selected columns that the filters and numbering rely on.
            DataTable dt = ds.Tables["RelacionClientesCompleto"];

            // Tables from an earlier load are dropped first, since a DataSet refuses duplicate
            // table names.
            if (ds.Tables.Contains("Nuevos"))
                ds.Tables.Remove("Nuevos");
            if (ds.Tables.Contains("Repetidores"))
                ds.Tables.Remove("Repetidores");
            if (ds.Tables.Contains("NuevosCompleto"))
                ds.Tables.Remove("NuevosCompleto");
            if (ds.Tables.Contains("RepetidoresCompleto"))
                ds.Tables.Remove("RepetidoresCompleto");

            #region Nuevos

            // Nuevos takes only rows marked Selected, whereas NuevosCompleto below takes every 'N'
            // row regardless of Selected.
            DataTable dtNuevos = dt.Clone();
            dtNuevos.TableName = "Nuevos";

            if (proCode == 8)
            {
                foreach (DataRow dr in dt.Select("ReCRTECode='N' and Selected=1", "CliApellido1, CliApellido2, CliNombre"))
                {
                    dtNuevos.Rows.Add(dr.ItemArray);
                }
            } else
            {
                foreach (DataRow dr in dt.Select("ReCRTECode='N' and Selected=1"))
                {
                    dtNuevos.Rows.Add(dr.ItemArray);
                }
            }

            // Blank rows are added until minrows is reached; for example, 4 rows with minrows 12
            // get 8 blank ones.
            while (dtNuevos.Rows.Count < minRows)
            {
                dtNuevos.Rows.Add(dtNuevos.NewRow());
            }

            // _nRow numbers every row from 1, including the blank padding rows, so 4 data rows
            // with minrows 6 are numbered 1 to 6.
            for (int i = 0; i < dtNuevos.Rows.Count; i++)
            {
                dtNuevos.Rows[i]["_nRow"] = i + 1;
            }

            ds.Tables.Add(dtNuevos);

            DataTable dtNuevosCompleto = dt.Clone();
            dtNuevosCompleto.TableName = "NuevosCompleto";

            if (proCode == 8)
            {
                foreach (DataRow dr in dt.Select("ReCRTECode='N'", "CliApellido1, CliApellido2, CliNombre"))
                {
                    dtNuevosCompleto.Rows.Add(dr.ItemArray);
                }
            } else
            {
                foreach (DataRow dr in dt.Select("ReCRTECode='N'"))
                {
                    dtNuevosCompleto.Rows.Add(dr.ItemArray);
                }
            }

            while (dtNuevosCompleto.Rows.Count < minRows)
            {
                dtNuevosCompleto.Rows.Add(dtNuevosCompleto.NewRow());
            }

            for (int i = 0; i < dtNuevosCompleto.Rows.Count; i++)
            {
                dtNuevosCompleto.Rows[i]["_nRow"] = i + 1;
            }

            ds.Tables.Add(dtNuevosCompleto);

            #endregion Nuevos

            #region Repetidores

            // Repetidores and RepetidoresCompleto mirror the Nuevos pair for ReCRTECode other than
            // 'N', with the same Selected, sorting, padding and numbering rules.
            DataTable dtRepetidores = dt.Clone();
            dtRepetidores.TableName = "Repetidores";

            if (proCode == 8)
            {
                foreach (DataRow dr in dt.Select("ReCRTECode<>'N'  and Selected=1", "CliApellido1, CliApellido2, CliNombre"))
                {
                    dtRepetidores.Rows.Add(dr.ItemArray);
                }
            } else
            {
                foreach (DataRow dr in dt.Select("ReCRTECode<>'N'  and Selected=1"))
                {
                    dtRepetidores.Rows.Add(dr.ItemArray);
                }
            }

            while (dtRepetidores.Rows.Count < minRows)
            {
                dtRepetidores.Rows.Add(dtRepetidores.NewRow());
            }

            for (int i = 0; i < dtRepetidores.Rows.Count; i++)
            {
                dtRepetidores.Rows[i]["_nRow"] = i + 1;
            }

            ds.Tables.Add(dtRepetidores);

            DataTable dtRepetidoresCompleto = dt.Clone();
            dtRepetidoresCompleto.TableName = "RepetidoresCompleto";

            if (proCode == 8)
            {
                foreach (DataRow dr in dt.Select("ReCRTECode<>'N'", "CliApellido1, CliApellido2, CliNombre"))
                {
                    dtRepetidoresCompleto.Rows.Add(dr.ItemArray);
                }
            } else
            {
                foreach (DataRow dr in dt.Select("ReCRTECode<>'N'"))
                {
                    dtRepetidoresCompleto.Rows.Add(dr.ItemArray);
                }
            }

            while (dtRepetidoresCompleto.Rows.Count < minRows)
            {
                dtRepetidoresCompleto.Rows.Add(dtRepetidoresCompleto.NewRow());
            }

            for (int i = 0; i < dtRepetidoresCompleto.Rows.Count; i++)
            {
                dtRepetidoresCompleto.Rows[i]["_nRow"] = i + 1;
            }
            ds.Tables.Add(dtRepetidoresCompleto);

            #endregion Repetidores

            // The Anexo columns are created on the first load only, and later loads reuse them.
            if (!dtForm.Columns.Contains("AnexoNuevos"))
                dtForm.Columns.Add("AnexoNuevos", typeof(bool));
            if (!dtForm.Columns.Contains("AnexoRepetidores"))
                dtForm.Columns.Add("AnexoRepetidores", typeof(bool));
            if (!dtForm.Columns.Contains("AnexoNuevosCompleto"))
                dtForm.Columns.Add("AnexoNuevosCompleto", typeof(bool));
            if (!dtForm.Columns.Contains("AnexoRepetidoresCompleto"))
                dtForm.Columns.Add("AnexoRepetidoresCompleto", typeof(bool));
            // Each flag is true only when the real rows exceed minrows, because padding alone
            // stops at minrows: minrows 12 gives true with 15 rows and false with 5 rows padded to
            // 12.
            drForm["AnexoNuevos"] = dtNuevos.Rows.Count > minRows;
            drForm["AnexoRepetidores"] = dtRepetidores.Rows.Count > minRows;
            drForm["AnexoNuevosCompleto"] = dtNuevosCompleto.Rows.Count > minRows;
            drForm["AnexoRepetidoresCompleto"] = dtRepetidoresCompleto.Rows.Count > minRows;

            #endregion Si tenemos un MinRows podemos crear el datatable "RelacionClientes" con MinRows registros
        }
    }
}
