/*
 * Works as the same grid editor as the schedule screen, but lists the rows that
 * getDetUsuarioHorarios returns for the selected user with its flag false, and new rows are dated
 * entries. Tabla is empty here, so deleting names the "Horarios" table directly. Saving applies
 * the same HH:mm rewrite and default times before the base save. The grid is bound to the only
 * table in dsBase, and selecting a cell starts editing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using VelneMex.Controles;
using static VelneMex.Controles.Base;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Lógica de interacción para DetUsuariosLaboral.xaml
    /// </summary>
    public partial class DetUsuariosLaboral : BaseDetalle
    {
        //solo para usuarios profesores.

        public DetUsuariosLaboral() : base()
        {
            InitializeComponent();
            // Because Tabla is empty, Baja passes "Horarios" itself.
            Tabla = string.Empty;
            // PrivilegiosTabla is set only on the teacher-only tab.
            if (TabUsuarios.SoloProfesores)
            {
                PrivilegiosTabla = "Profesores";
            }
            PanelCampos = null;
            DataGrid1.IsReadOnly = false;
        }

        protected override async Task OnLoaded()
        {
            // The title shows the name picked in BusUsuarios.
            TituloSel1.Nombre = BusUsuarios.NombreSel;
            bool s = PrimerLoaded;
            await base.OnLoaded();
        }

        protected override async Task CargaDatos()
        {
            dsBase = new DataSet();
            // The flag false asks for the other set of rows from the one the schedule screen loads
            // with true.
            var dt = await DbCore.getDetUsuarioHorarios(DbCore.IdSeleccionado, false);
            dsBase.Tables.Add(dt);
            DataGrid1.DataContext = dt.DefaultView;
            // The hash is taken before the RowChanged handler is attached, so only later changes
            // enable Cancel.
            CalculaHash(false);
            dsBase.Tables[0].RowChanged += (b, c) => BtnCancelar.IsEnabled = true;
        }

        protected override bool GrabaDatos()
        {

            //Reajustamos las horas: algunas pueden no estar bien formadas.
            foreach (DataRow d in dsBase.Tables[0].Rows)
            {
                try
                {
                    // For example, "8:15" is parsed against the fixed date and stored as "08:15";
                    // if parsing fails, 09:00 is used.
                    var hInicio = DateTime.Parse("01/01/1900 " + d["HorHInicio"]);
                    d["HorHInicio"] = hInicio.Hour.ToString().PadLeft(2, '0') + ":" + hInicio.Minute.ToString().PadLeft(2, '0'); 
                }
                catch { d["HorHInicio"] = "09:00"; }

                try
                {
                    var hFin = DateTime.Parse("01/01/1900 " + d["HorHFinal"]);
                    d["HorHFinal"] = hFin.Hour.ToString().PadLeft(2, '0') + ":" + hFin.Minute.ToString().PadLeft(2, '0');
                }
                catch { d["HorHFinal"] = "20:00"; }

                // A start later than the end moves the end up to the start, for example 19:00 to
                // 08:00 becomes 19:00 to 19:00.
                if (DateTime.Parse("01/01/1900 " + d["HorHInicio"]) > DateTime.Parse("01/01/1900 " + d["HorHFinal"]))
                {
                    d["HorHFinal"] = d["HorHInicio"];
                }
            }

            return base.GrabaDatos();
        }

        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            // New rows here are dated entries that start today.
            Alta(false);
        }

        private void Alta(bool Habitual)
        {
            var dt = dsBase.Tables[0];
            var r = dt.NewRow();
            dt.Rows.Add(r);
            r["HorId"] = Guid.NewGuid();
            r["HorUSuId"] = DbCore.IdSeleccionado;
            r["HorMinutos"] = 45;
            r["HorHInicio"] = "09:00";
            r["HorHFinal"] = "20:00";
            r["HorFInicio"] = DBNull.Value;
            r["HorFFinal"] = DBNull.Value;
            r["HorD1"] = true;
            r["HorD2"] = true;
            r["HorD3"] = true;
            r["HorD4"] = true;
            r["HorD5"] = true;
            r["HorD6"] = false;
            r["HorD7"] = false;

            // Only HorFInicio is set to today; HorFFinal stays DBNull, and days D1–D5 are cleared,
            // so all seven day flags end up false.
            if (Habitual == false)
            {
                r["HorFInicio"] = Ahora.Today;
                r["HorD1"] = false;
                r["HorD2"] = false;
                r["HorD3"] = false;
                r["HorD4"] = false;
                r["HorD5"] = false;
            }
            r["HorObs"] = string.Empty;
        }

        private async void ButtonDel_Click(object sender, RoutedEventArgs e)
        {
            await Baja();
        }

        private async Task Baja()
        {
            object selectedItem = DataGrid1.SelectedItem;
            if (selectedItem is DataRowView dr)
            {
                // Nothing is deleted unless the user confirms.
                var btn = await Alertas.Pregunta("¿Está seguro de eliminar?", Alertas.TiposPregunta.AceptarCancelar);
                if (btn == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                {
                    var dt = dsBase.Tables[0];
                    //Llamamos al procedimiento almecenado.
                    await DbCore.delRow("Horarios",(Guid)dr[0]);
                    // The row is looked up again by its HorId (column 0) and removed outright, not
                    // marked deleted, after the database delete has finished.
                    dt.Rows.Remove(dsBase.Tables[0].Select("HorId = '" + dr[0] + "'")[0]);
                    Alertas.Toast("Eliminado con éxito");
                }
            }
        }

        private void DataGrid1_Selected(object sender, RoutedEventArgs e)
        {
            // A click on a cell starts editing at once.
            if (e.OriginalSource.GetType() == typeof(DataGridCell))
            {
                var grd = (DataGrid)sender;
                grd.BeginEdit(e);
            }
        }
    }
}
