/*
 * Edits one availability row in a modal dialog. Abre creates the control with the row id and shows
 * it in a BaseModal. On Loaded the control fetches the row from "Disponibilidades", defaults its
 * client to DbCore.IdSeleccionado and binds it, then loads the concept combo and the professors
 * list, whose table joins dsBase. Aceptar_Click checks that a concept is set, normalises both
 * times to "HH:mm" with defaults and defaults the start date to today. It then saves the whole
 * dataset and hands over to the base handler.
 */
using System;
using System.Data;
using System.Windows;
using Dal;
using VelneMex.Controles;
using static VelneMex.Controles.Base;

namespace VelneMex.Alumnos
{
    public partial class DisponibilidadDet : BaseControlModal
    {
        /// <summary>
        /// Set by Abre before the control is shown, then overwritten on load with the id read from
        /// the fetched row.
        /// </summary>
        Guid DisId;
        /// <summary>
        /// Table 0 is the availability row that Aceptar_Click validates; the professors table is
        /// added after it once its list has loaded.
        /// </summary>
        DataSet dsBase;

        public DisponibilidadDet()
        {
            InitializeComponent();
            this.Loaded += DisponibilidadDet_Loaded;
        }

        /// <summary>
        /// Abre el detalle de una disponibilidad dentro de un modal
        /// </summary>
        /// <returns></returns>
        public static bool Abre(Guid DisId)
        {
            DisponibilidadDet control = new DisponibilidadDet() { DisId = DisId };
            VelneMex.Controles.BaseModal modal = new BaseModal();
            // Comparing with true turns a null modal result into false.
            return modal.Abre("Disponibilidad", control) == true;
        }

        private async void DisponibilidadDet_Loaded(object sender, RoutedEventArgs e)
        {
            dsBase = new DataSet();
            DataTable tblDocu = await DbCore.getTable("Disponibilidades", DisId, "", "");
            // Rows[0] assumes the fetch returns at least one row; a row without a client is given
            // the selected one.
            if (tblDocu.Rows[0]["DisCliId"] == DBNull.Value) tblDocu.Rows[0]["DisCliId"] = DbCore.IdSeleccionado;
            // Rereading DisId from the row means the professors list below is queried with the id
            // the row actually carries.
            DisId = (Guid)tblDocu.Rows[0]["DisId"];
            this.DataContext = tblDocu.DefaultView[0];
            dsBase.Tables.Add(tblDocu);
            // Cargamos combos
            ComboUtils.CargaComboAsync(ComboConcepto, DbCore.getComboConceptosCliente(true, true, DbCore.IdSeleccionado, "2,3"));
            // Cargamos usuarios
            ComboUtils.CargaItemsSourceAsync(ListProfesores, DbCore.getListBoxDisponibilidadUsuarios(DisId), (a, v) =>
            {
                // Añadimos la tabla a la relacion de los componentes hijos
                dsBase.Tables.Add(((DataView)ListProfesores.ItemsSource).Table);
            });
        }


        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // Controlamos DisConId is null
            DataRow dr = dsBase.Tables[0].Rows[0];
            // The save stops and the modal stays open until a concept is chosen.
            if (dr["DisConId"] == DBNull.Value)
            {
                Alertas.Aviso("Debe seleccionar algún concepto.");
                return;
            }

            // Horas
            try
            {
                // An empty value is sent to the catch so it gets the default.
                if (string.IsNullOrWhiteSpace(dr["DisHInicio"]?.ToString())) throw new FormatException();
                // A fixed date is prefixed so a time-only string parses as a DateTime; for example
                // "14:30:45" parses and is stored as "14:30", dropping the seconds.
                DateTime fecDis = DateTime.Parse("01/01/1900 " + dr["DisHInicio"]?.ToString());
                dr["DisHInicio"]=fecDis.Hour.ToString().PadLeft(2,'0') + ":" + fecDis.Minute.ToString().PadLeft(2, '0');
            }
             catch
             {
                // Any empty or unparseable start time becomes 09:00.
                dr["DisHInicio"] = "09:00";
            }
            try
            {
                // Same normalisation as the start time, applied to the end time.
                if (string.IsNullOrWhiteSpace(dr["DisHFinal"]?.ToString())) throw new FormatException();
                DateTime fecDis = DateTime.Parse("01/01/1900 " + dr["DisHFinal"]?.ToString());
                dr["DisHFinal"] = fecDis.Hour.ToString().PadLeft(2, '0') + ":" + fecDis.Minute.ToString().PadLeft(2, '0');
            }
            catch
            {
                // An empty or unparseable end time falls back to 20:00.
                dr["DisHFinal"] = "20:00";
            }

            // Fecha inicio valor por defecto
            if (dr["DisFInicio"]==DBNull.Value)
                dr["DisFInicio"] = Ahora.Today;

            // Grabamos
            // Quitamos las columnas que no pertenecen a la tabla
            if (dsBase.Tables.Contains("information_schema.columns")) dsBase.Tables.Remove("information_schema.columns");
            // This runs on the whole dataset, including the professors table when present, just
            // before it is passed to DbCore.setDataSet.
            DbBase.QuitarCamposDiferentePrefijo(dsBase);
            DbCore.setDataSet(dsBase);
            // The base handler runs only after setDataSet has returned.
            base.Aceptar_Click(sender, e);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            // Nothing in dsBase is saved on cancel.
            base.Cancelar_Click(sender, e);
        }


    }
}
