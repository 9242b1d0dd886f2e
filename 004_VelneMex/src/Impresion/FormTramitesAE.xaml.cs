/*
 * This form prepares a driving school paperwork document together with up to eight fee receipts.
 * The user builds the fee list in dtTasas through the add and delete buttons. After each change,
 * the list is copied into TasasImp, a single row with numbered column groups that the document
 * reads. After printing, the user confirms the result, and each listed fee is then recorded as
 * used. The applicant options are read from and saved to the local report settings.
 */
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Impresion
{
    [Obfuscation(Exclude = true, ApplyToMembers = false, Feature = "renaming")]
    public partial class FormTramitesAE : BaseForm
    {
        public FormTramitesAE()
        {
            InitializeComponent();

            Unloaded += FormTramitesAE_Unloaded;
        }

        /// <summary>
        /// One grid row per chosen fee, holding TasId, Tipo and Tasa, in the order they were added.
        /// </summary>
        DataTable dtTasas;
        /// <summary>
        /// A single row with five columns for each slot from 1 to 8. Slot i mirrors row i-1 of
        /// dtTasas.
        /// </summary>
        DataTable dtTasasImp;
        public async override Task CargaInicial()
        {
            // BaseLoaded runs first so that drForm and both tables exist before any values are
            // set.
            await BaseLoaded();

            drForm["Modificacion"] = true;

            drForm["Director"] = false;
            drForm["Profesor"] = false;
            drForm["Escuela"] = false;
            drForm["Vehiculo"] = false;

            drForm["Particular"] = ConfigLocal.Read(GrupoReportesCfg, "Particular", true);
            drForm["Municipal"] = ConfigLocal.Read(GrupoReportesCfg, "Municipal", false);
            drForm["CIFJuri"] = ConfigLocal.Read(GrupoReportesCfg, "CIFJuri", "");
            drForm["NombreJuri"] = ConfigLocal.Read(GrupoReportesCfg, "NombreJuri", "");
            drForm["SisAdas"] = ConfigLocal.Read(GrupoReportesCfg, "SisAdas", false);

            // The handler is attached only after the defaults are set, so those assignments do not
            // fire it.
            dtForm.RowChanged += DtForm_RowChanged;
        }

        protected async override Task BaseLoaded()
        {
            await base.BaseLoaded();

            // Nº tasas
            if (dtTasas == null)
            {
                dtTasas = new DataTable();
                dtTasas.Columns.Add("TasId", typeof(Guid));
                dtTasas.Columns.Add("Tipo", typeof(string));
                dtTasas.Columns.Add("Tasa", typeof(string));
                DataGridTasas.DataContext = dtTasas.DefaultView;

                dtTasasImp = new DataTable("TasasImp");
                // This creates 40 columns, for example TasId3, TasTaTCode3, TasNumero3, TasFecha3
                // and TasImporte3 for slot 3.
                for (int i = 1; i <= 8; i++)
                {
                    dtTasasImp.Columns.Add("TasId"+i, typeof(Guid));
                    dtTasasImp.Columns.Add("TasTaTCode"+i, typeof(string));
                    dtTasasImp.Columns.Add("TasNumero"+i, typeof(long));
                    dtTasasImp.Columns.Add("TasFecha"+i, typeof(DateTime));
                    dtTasasImp.Columns.Add("TasImporte"+i, typeof(decimal));
                }
                // One empty row exists from the start, so unused slots read as null.
                dtTasasImp.Rows.Add(dtTasasImp.NewRow());
                dsForm.Tables.Add(dtTasasImp);
            }
        }

        private void FormTramitesAE_Unloaded(object sender, RoutedEventArgs e)
        {
            // The bool casts depend on CargaInicial having filled these columns.
            ConfigLocal.Write(GrupoReportesCfg, "Particular", (bool) drForm["Particular"]);
            ConfigLocal.Write(GrupoReportesCfg, "Municipal", (bool)drForm["Municipal"]);
            ConfigLocal.Write(GrupoReportesCfg, "CIFJuri", drForm["CIFJuri"].ToString());
            ConfigLocal.Write(GrupoReportesCfg, "NombreJuri", drForm["NombreJuri"].ToString());
            ConfigLocal.Write(GrupoReportesCfg, "SisAdas", (bool)drForm["SisAdas"]);
        }

        /// <summary>
        /// An affirmative answer means the user wants to print again, so the method returns false
        /// and records nothing. Otherwise every fee in dtTasas is marked as used.
        /// </summary>
        public override async Task<bool> ImpresoCorrecto(String NombreReporte)
        {
            if (await Alertas.Pregunta("Comprueba que la impresión ha sido correcta. No podrá volver a imprimir esta Tasa ¿Desea volver a imprimir?",
                Alertas.TiposPregunta.AceptarCancelar) == MessageDialogResult.Affirmative)
            {// Volver a imprimir
                return false;
            }

            // The usage note is the report name, a line break, and the identifier of the selected
            // section.
            NombreReporte = NombreReporte + Environment.NewLine + DbCore.getTableNoAsync("vistaSecciones",
                DbCore.IdSeleccionado)
                .Rows[0]["_SecIdentificador"].ToString();
            foreach(DataRow dr in dtTasas.Rows)
            {
                // Each use is stamped with the current time and the currently selected user.
                DbCore.SetUsoTasa(((Guid)dr["TasId"]), Ahora.Now, DbCore.UsuIdSeleccionada, NombreReporte);
            }

            NotificarDatosGuardados(1, new List<String> { "Tasas" });
            return true;
        }

        /// <summary>
        /// Replacing row 0 clears slots left over from a longer list. For example, going from 3
        /// fees to 2 leaves slot 3 null. Each slot is then filled from that fee's own record.
        /// Because the method is async void, the button handlers do not wait for it to finish.
        /// </summary>
        private async void GeneradtTasasImp()
        {
            dtTasasImp.Rows.RemoveAt(0); // Elimina la fila 0, y se añade la nueva tasa
            dtTasasImp.Rows.Add(dtTasasImp.NewRow());
           
            for (int i=1; i<=dtTasas.Rows.Count; i++)
            {
                DataTable dtTasa = await DbCore.getTable("Tasas", (Guid)dtTasas.Rows[i - 1]["TasId"]);
                dtTasasImp.Rows[0]["TasId" + i]= dtTasa.Rows[0]["TasId"];
                dtTasasImp.Rows[0]["TasTaTCode" + i] = dtTasa.Rows[0]["TasTaTCode"];
                dtTasasImp.Rows[0]["TasNumero" + i] = dtTasa.Rows[0]["TasNumero"];
                dtTasasImp.Rows[0]["TasFecha" + i] = dtTasa.Rows[0]["TasFecha"];
                dtTasasImp.Rows[0]["TasImporte" + i] = dtTasa.Rows[0]["TasImporte"];
            }
            mPreImpresion.Refresh();
        }

        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            // The limit matches the eight column groups in TasasImp.
            if (dtTasas.Rows.Count >= 8)
            {
                Alertas.Toast("Sólo puede incluir 8 tasas", ToastTipos.Info);
                return;
            }

            // Añadimos las tasas
            var m = ModalAddTasa.Abre(dtTasas);
            // A null result or an empty TasId means nothing was chosen, so the list stays as it
            // was.
            if (m != null)
            {
                if (m.TasId != Guid.Empty)
                {
                    DataRow dr = dtTasas.NewRow();
                    dr["TasId"] = m.TasId;
                    dr["Tasa"] = m.Tasa;
                    dr["Tipo"] = m.Tipo;
                    dtTasas.Rows.Add(dr);
                    DataGridIr(DataGridTasas, -1);
                    GeneradtTasasImp();
                }
            }
        }

        /// <summary>
        /// Delete always removes the most recently added fee, and does nothing on an empty list.
        /// </summary>
        private void ButtonDel_Click(object sender, RoutedEventArgs e)
        {
            if (dtTasas.Rows.Count > 0)
            {
                dtTasas.Rows.RemoveAt(dtTasas.Rows.Count - 1);
                GeneradtTasasImp();
            }
        }

        /// <summary>
        /// Any selection is cleared right after it happens, through LanzaEnOtroHilo rather than
        /// inside the event itself.
        /// </summary>
        private void DataGridTasas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LanzaEnOtroHilo((o, ee) =>
            {
                DataGridTasas.SelectedItem = null;
            });
        }
    }
}
