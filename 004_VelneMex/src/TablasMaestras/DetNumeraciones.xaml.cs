/*
 * Edits a "Numeraciones" record together with an editable grid of per-section numbering rows
 * fetched by getNumSecciones. New and existing loads both add that table to dsBase, bind it to the
 * grid, hook its column changes and recalculate the hash. Before saving, each grid row is flagged
 * as active. Existing records whose NumId equals the vales numbering constant open with the detail
 * panel disabled.
 */
using System.Data;
using System.Threading.Tasks;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Windows;
using System.Windows.Controls;
using static VelneMex.Controles.Base.Fun;

namespace VelneMex.TablasMaestras
{
    public partial class DetNumeraciones : BaseDetalle
    {
        public DetNumeraciones()
        {
            this.InitializeComponent();
            this.Tabla = "Numeraciones";
            this.PanelCampos = this.MainPanel;
            this.DataGrid1.IsReadOnly = false;
        }

        protected override async Task OnLoaded()
        {
            bool PrimerLoadedTemp = this.PrimerLoaded;

            await base.OnLoaded();
        }

        protected async override Task<bool> NuevosDatos()
        {
            if (await base.NuevosDatos() == false)
                return false;

            DataTable dt = await DbCore.getNumSecciones();
            dsBase.Tables.Add(dt);
            this.DataGrid1.DataContext = dt.DefaultView;
            // Both load paths repeat this wiring, because the grid table is fetched again each
            // time and must be part of dsBase for saving.
            dt.ColumnChanged += new DataColumnChangeEventHandler(DtLineas_ColumnChanged);
            CalculaHash(false);

            return true;
        }

        private void DtLineas_ColumnChanged(object sender, DataColumnChangeEventArgs e)
        {
            // Si ha detectado que han cambiado datos, habilito el boton cancelar
            BtnCancelar.IsEnabled = true;
            // Only an NSeNumeracion edit on a row already in Modified state qualifies. Setting
            // _Activo raises ColumnChanged again, but for a different column, so that call does
            // nothing beyond enabling the button. AcceptChanges then returns the row to Unchanged,
            // so the next edit marks it Modified again.
            if (e.Column.ColumnName == "NSeNumeracion" && e.Row.RowState == DataRowState.Modified)
            {
                e.Row["_Activo"] = true;
                e.Row.AcceptChanges();
            }
        }


        protected override bool GrabaDatos()
        {
            // This only applies when dsBase holds a table named NumSecciones. When it does, every
            // row is marked active, whether or not it was edited.
            if (dsBase.Tables.Contains("NumSecciones"))
                foreach (DataRow dr in dsBase.Tables["NumSecciones"].Rows)
                    dr["_Activo"] = true;
            return base.GrabaDatos();
        }
        
        protected override async Task CargaDatos()
        {
            await base.CargaDatos();
            DataTable dt = await DbCore.getNumSecciones();
            dsBase.Tables.Add(dt);
            this.DataGrid1.DataContext = dt.DefaultView;
            dt.ColumnChanged += new DataColumnChangeEventHandler(DtLineas_ColumnChanged);
            CalculaHash(false);

            // DrBase can be null after the base load. When it is set, the panel stays usable for
            // every numbering except the one whose id matches ConstanteNumeracionValesId.
            if (DrBase != null)
                this.PanelDetalle.IsEnabled = (Guid)DrBase["NumId"] != DbCore.ConstanteNumeracionValesId;
       }
    }
}
