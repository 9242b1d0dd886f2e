/*
 * Modal detail editor for one ClientesRegistros record. Abre wraps a new instance in a BaseModal,
 * the Loaded handler reads the row into a DataSet and binds it, and Aceptar_Click validates and
 * saves that DataSet before closing.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Alumnos
{
    public partial class ControlHorarioDet : BaseControlModal
    {

        public Guid RId;
        private DataSet dsBase;

        public ControlHorarioDet()
        {
            InitializeComponent();
            Tabla = "ClientesRegistros";
            this.Loaded += ControlHorarioDet_Loaded;
        }

        public static bool Abre(Guid RId)
        {
            // RId must be set before the control loads, because the Loaded handler reads it. Abre
            // returns true only when the modal result is true.
            ControlHorarioDet det = new ControlHorarioDet() { RId = RId };

            BaseModal mod = new BaseModal();
            return mod.Abre("Edición", det, null, "Aceptar", "Cancelar", MahApps.Metro.IconPacks.PackIconMaterialKind.ContentSave ,MahApps.Metro.IconPacks.PackIconMaterialKind.CancelCircle)==true;
        }


        private async void ControlHorarioDet_Loaded(object sender, RoutedEventArgs e)
        {
            dsBase = new DataSet();

            DataTable dt = await DbCore.getTable(Tabla, RId);
            dsBase.Tables.Add(dt);

            // A new record's row is prefilled. With Tabla "ClientesRegistros", ClRCliId is set to
            // the selected client, ClROrigen and ClRFAlta (the current time) are filled in, and
            // ClREntrada is set to 1 so the record starts as an entry.
            if (RId.Equals(DbCore.ConstanteNuevoId))
            {
                DataRow dr = dsBase.Tables[0].Rows[0];
                string strId = Tabla.Substring(0, 2) + "R" + Tabla.Substring(0, 3) + "Id";
                string strOrigen = Tabla.Substring(0, 2) + "ROrigen";
                string StrFAlta = Tabla.Substring(0, 2) + "RFAlta";
                string StrEntrada = Tabla.Substring(0, 2) + "REntrada";

                dr[strId] = DbCore.IdSeleccionado;
                dr[strOrigen] = "Manual VelneMex";
                dr[StrFAlta] = Ahora.Now;
                dr[StrEntrada] = 1;
            }

            this.DataContext = dt.DefaultView[0];
        }
        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            if (dsBase != null && dsBase.Tables.Count > 0 && dsBase.Tables[0].Rows.Count > 0)
            {
                DataRow dr = dsBase.Tables[0].Rows[0];
                string strCampo = Tabla.Substring(0, 2) + "RFAlta";

                // A record without a date and time is refused and the modal stays open. Otherwise
                // the save result goes to NotificarDatosGuardados before the base handler closes
                // the modal.
                if (dr[strCampo] == DBNull.Value)
                {
                    Alertas.Aviso("La fecha y hora del registro no puede ser vacía.");
                    return;
                }

                NotificarDatosGuardados(DbCore.setDataSet(dsBase,false), Tabla);
                base.Aceptar_Click(sender, e);
            }
        }
        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }

    }
}
