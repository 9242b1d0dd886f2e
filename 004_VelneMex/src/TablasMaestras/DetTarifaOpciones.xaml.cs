/*
 * Edits the options of the selected tarifa. They live in a TarifaOpciones table inside dsBase,
 * bound to the Opciones grid and sorted by TaOOrden. Each option row has a button that opens
 * ModalTexto to edit that row's TaOContrato text. On save, names and contracts are cut to length
 * and options left without a name are deleted. When the data had changed and the base save
 * succeeded, DbCore.RellenaTarifaLinOpc is called. The header combines BusTarifas values with the
 * tarifa name read from the database.
 */
using TorleLio;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Lógica de interacción para DetTarifaOpciones.xaml
    /// </summary>
    public partial class DetTarifaOpciones : Controles.BaseDetalle
    {
        #region Constructor
        public DetTarifaOpciones()
        {
            InitializeComponent();
            Tabla = "Tarifas";
            this.dsBaseCargaLibre = true;
            // Button_Click casts its sender to DataRowView, so Opciones must pass the clicked row
            // as the sender.
            Opciones.EventoBtnClick = new System.EventHandler(Button_Click);
        }

        #endregion

        #region Eventos
        private void Button_Click(object sender, EventArgs e)
        {
            DataRowView dr = (DataRowView)sender;
            string res = Controles.ModalTexto.Abre(dr["TaOContrato"].ToString(), "Contrato", "Condiciones particulares solo para esta opción de tarifa", true);
            // A null result leaves TaOContrato as it was. Any returned string, even an empty one,
            // replaces it.
            if (res != null)
                dr["TaOContrato"] = res;
        }

        #endregion

        #region Cargadatos

        protected override async Task OnLoaded()
        {
            TituloSel1.Nombre = Traduce("Tipo de permiso: ") + BusTarifas.PTiNombre + Environment.NewLine +
                                Traduce("Permiso: ") + BusTarifas.PerNombre + Environment.NewLine +
                                Traduce("Tarifa: ") + await Controles.Base.DbCore.GetCampoSeleccionado("Tarifas", "Nombre");
            if (PrimerLoaded)
            {
                // MinRowCount is set to 1 only on the first load, and before base.OnLoaded runs.
                // CargaOpciones attaches the options table only while MinRowCount is at least 1.
                Opciones.MinRowCount = 1;
            }
            await base.OnLoaded();
        }

        protected override async Task CargaDatos()
        {
            await base.CargaDatos();
            await CargaOpciones();
        }

        #endregion

        #region Grabar
        protected override bool GrabaDatos()
        {
            if (!Valida(dsBase.Tables["TarifaOpciones"]))
                return false;
            // The changed state is captured before base.GrabaDatos, so the decision to call
            // RellenaTarifaLinOpc rests on the state before saving.
            var cambiado = DsBaseCambiado;
            var ok = base.GrabaDatos();
            if (ok & cambiado)
                Controles.Base.DbCore.RellenaTarifaLinOpc();
            return ok;
        }

        private bool Valida(DataTable dt)
        {
            if (dt == null)
                return true;

            foreach (DataRow dr in dt.Rows)
            {
                // Deleted rows are skipped because reading their current values throws
                // DeletedRowInaccessibleException.
                if (dr.RowState == DataRowState.Deleted)
                    continue;
                dr["TaONombre"] = Controles.Base.Fun.MaxLength(dr["TaONombre"], 50);
                dr["TaOContrato"] = Controles.Base.Fun.MaxLength(dr["TaOContrato"], 1024);
            }

            // Unnamed options are deleted rather than rejected, so Valida returns true on every
            // path. For example, three rows with one blank name save as two options.
            DataRow[] rows = dt.Select("TaONombre = ''");
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i].Delete();
            }

            return true;
        }


        #endregion

        #region Varios
        async Task CargaOpciones()
        {
            DataTable dt = await Controles.Base.DbCore.getDetTarifaOpciones(Controles.Base.DbCore.IdSeleccionado);
            // When MinRowCount is below 1, the loaded table is dropped and neither bound nor added
            // to dsBase.
            if (Opciones.MinRowCount >= 1)
            {
                dt.TableName = "TarifaOpciones";
                dt.DefaultView.Sort = "TaOOrden";
                Opciones.DataContext = dt.DefaultView;
                dsBase.Tables.Add(dt);

                CalculaHash(false);
            }
        }

        #endregion
    }
}
