/*
 * Builds a transfer print form that lists several students in an editable grid, each with its own
 * tasa. The grid is bound to the transfer table kept in the form's DataSet. Add imports one row
 * for a chosen student, Delete removes the selected row, and choosing a tasa writes its id and
 * number into the selected row. Before printing, the rows are checked so that no student or tasa
 * appears twice. Each change refreshes the preview.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using VelneMex.Alumnos;
using VelneMex.Controles;
using static VelneMex.Controles.Base;

namespace VelneMex.Impresion
{
    

	[System.Reflection.Obfuscation(Exclude = true, Feature = "renaming", ApplyToMembers = false)]
    public partial class FormTrasladoExpedienteLO : BaseForm
    {
        /// <summary>
        /// Client id cached from the preview's RelacionClientes table; it stays Guid.Empty until
        /// one is found.
        /// </summary>
        private Guid _CliId = Guid.Empty;

        public FormTrasladoExpedienteLO()
        {
            InitializeComponent();
            DataGrid1.IsReadOnly = false;
        }

        /// <summary>
        /// True in the official forms report group; with no current preview, true only while no
        /// client id has been cached.
        /// </summary>
        private bool EnImpClientes
        {
            get
            {
                if (PreImpresion.Current == null)
                    return _CliId == Guid.Empty;

                return PreImpresion.Current.GrupoReporte == "Impresos oficiales";
            }
        }

        /// <summary>
        /// In the official forms group the id comes from DbCore.IdSeleccionado. Otherwise the first
        /// RelacionClientes row of the current preview supplies it and it is cached, so a later
        /// call without a preview still returns it.
        /// </summary>
        private Guid CliId
        {
            get
            {
                if (EnImpClientes)
                    return DbCore.IdSeleccionado;

                if (PreImpresion.Current != null && PreImpresion.Current.ds.Tables.Contains("RelacionClientes"))
                {
                    _CliId = (Guid)PreImpresion.Current.ds.Tables["RelacionClientes"].Rows[0]["ReCCliId"];
                }

                return _CliId;
            }
        }

		public override async Task CargaInicial()
		{
			// BaseLoaded runs first. The tasa combo's items are loaded without being awaited,
			// while the transfer table is awaited before base.CargaInicial.
			await base.BaseLoaded();

			// Ponemos el combo de las tasas
			ComboUtils.CargaItemsSourceAsync(ComboTasa, DbCore.getComboTasa("4.1", false, true));
			await this.CargaTablas();

			await base.CargaInicial();
        }

        private async Task CargaTablas()
        {
            var dt = await DbCore.getTableTraslados(CliId);
            // The name comes from the returned table, so each reload replaces the table of that
            // same name.
            if (dsForm.Tables.Contains(dt.TableName))
                dsForm.Tables.Remove(dt.TableName);
            DbCore.TrataDNIs(dt);
            // Binding to the DefaultView of the table added to dsForm lets rows imported by Add or
            // removed by Delete show in the grid.
            DataGrid1.DataContext = dt.DefaultView;
            dsForm.Tables.Add(dt);
        }

        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            var CliId = SelAlumno.Abre();
            // An empty Guid from the student picker adds nothing.
            if(CliId != Guid.Empty)
            {
                var dt = DbCore.getTableTrasladosNoAsync(CliId);
                
                DbCore.TrataDNIs(dt);
                // Only the first row fetched for the student is copied, into the table of the same
                // name already held in dsForm; ImportRow keeps the row's values and state.
                dsForm.Tables[dt.TableName].ImportRow(dt.Rows[0]);

                DataGrid1.BeginEdit();
                mPreImpresion.Refresh();
            }
        }

        private async void ButtonDel_Click(object sender, RoutedEventArgs e)
        {
            var dataSource = DataGrid1.SelectedItem;
            if(dataSource is DataRowView dr)
            {
                var r = await Alertas.Pregunta("¿Está seguro de eliminar?");
                if(r == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                {
                    var dt = dsForm.Tables["FormTraslado"];
                    // The row is found by matching CliId against the first column of the selected
                    // row view. It is removed, and the table's pending changes are accepted before
                    // the preview refreshes.
                    dt.Rows.Remove(dt.Select("CliId = '" + dr[0]?.ToString() + "'")[0]);
                    dt.AcceptChanges();

                    mPreImpresion.Refresh();
                    Alertas.Toast("Eliminado con éxito", ToastTipos.Success);
                }
            }
        }

        /// <summary>
        /// Walks every row once, keeping the student ids and tasa ids already seen. Null or DBNull
        /// values are skipped, so several rows may lack a tasa. The first repeat shows a warning
        /// and stops: for tasas A, empty, A, the third row fails.
        /// </summary>
        public override bool ValidacionPreviaImpresion()
        {
            var dt = dsForm.Tables["FormTraslado"];

            var alumnos = new List<Guid>();
            var tasas = new List<Guid>();

            foreach(DataRow dr in dt.Rows)
            {
                if(!Fun.IsNullOrDbNull(dr["CliId"]))
                {
                    if(alumnos.Contains((Guid)dr["CliId"]))
                    {
                        Alertas.Aviso("El alumno: " + dr["_CliNombreCompleto"]?.ToString() + " esta incluido más de una vez.");
                        return false;
                    }else
                        alumnos.Add((Guid)dr["CliId"]);
                }

                if(!Fun.IsNullOrDbNull(dr["TasId"]))
                {
                    if(tasas.Contains((Guid)dr["TasId"]))
                    {
                        Alertas.Aviso("La tasa: " + dr["TasNumero"]?.ToString() + " esta asignada más de una vez.");
                        return false;
                    }else
                        tasas.Add((Guid)dr["TasId"]);
                }
            }

            return true;
        }

        private void ComboTasa_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboTasa = (sender as ComboBox);
            var dataSource = (DataRowView)DataGrid1.SelectedItem;

            // Selection changes made while the combo is neither focused nor open, such as ones set
            // through binding, are ignored, so only a user's pick writes to the row.
            if (!comboTasa.IsFocused && !comboTasa.IsDropDownOpen)
                return;

            if (comboTasa.SelectedValue != null)
            {
                dataSource["TasId"] = (Guid)comboTasa.SelectedValue;
                // TasNumero is copied from the Tasas row so the grid and preview can show it; if
                // the lookup returns null, the old number stays.
                var dr = DbCore.GetRowNoAsync("Tasas", (Guid)dataSource["TasId"]);
                if (dr != null)
                    dataSource["TasNumero"] = dr["TasNumero"];

                mPreImpresion.Refresh();
            }
        }
    }
}
