/*
 * Modal editor for a single UsuariosRegistros row. Abre wraps it in a BaseModal, the Loaded
 * handler fetches the row into dsBase and fills in defaults for a new id, and Aceptar_Click
 * validates that DataSet and then saves it.
 */
using TorleLio;
using VelneMex.Controles;
using MahApps.Metro.Controls;
using System.Windows;
using System;
using System.Data;
using System.Linq.Expressions;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Lógica de interacción para ControlHorarioDet.xaml
    /// </summary>
    public partial class ControlHorarioDet : BaseControlModal
    {
        public Guid RId;
        DataSet dsBase;
        public ControlHorarioDet()
        {
            InitializeComponent();
            Tabla = "UsuariosRegistros";
            this.Loaded += ControlHorarioDet_Loaded;
        }

        public static bool Abre(Guid RId)
        {
            ControlHorarioDet F1 = new ControlHorarioDet();

            F1.RId = RId;
            BaseModal F2 = new BaseModal();

            // Gives true only when the modal returns true; a false or null result gives false.
            return F2.Abre("Edición", F1,null,
                "Aceptar", "Cancelar", MahApps.Metro.IconPacks.PackIconMaterialKind.Check, MahApps.Metro.IconPacks.PackIconMaterialKind.Close) == true;
        }

        private async void ControlHorarioDet_Loaded(object sender, RoutedEventArgs e)
        {
            dsBase = new DataSet();
            DataTable dt = await DbCore.getTable(Tabla,RId, "","");
            dsBase.Tables.Add(dt);
            // For a new record, column names are built from Tabla: "Us" + "R" + "Usu" + "Id" =
            // "UsRUsuId" takes the selected id. The origin is set to manual, the timestamp to now,
            // and the record starts as an entry.
            if (RId.Equals(DbCore.ConstanteNuevoId))
            {
                DataRow DR = dsBase.Tables[0].Rows[0];
                DR[Tabla.Substring(0, 2) + "R" + Tabla.Substring(0, 3) + "Id"] = DbCore.IdSeleccionado;
                DR[Tabla.Substring(0, 2) + "ROrigen"] = "Manual VelneMex";
                DR[Tabla.Substring(0, 2) + "RFAlta"] =  System.DateTime.Now;
                DR[Tabla.Substring(0, 2) + "REntrada"] = 1;
            }
            // The bound row belongs to dt, which lives in dsBase, so edits go into the DataSet
            // that Aceptar_Click saves.
            this.DataContext = dt.DefaultView[0];
        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // An empty timestamp blocks saving and returns before base.Aceptar_Click, so the
            // dialog stays open.
            if (dsBase.Tables[0].Rows[0][Tabla.Substring(0, 2) + "RFAlta"] == System.DBNull.Value)
            {
                Alertas.Aviso("La fecha y hora del registro no puede ser vacia.", null, Alertas.Animaciones.Si, true, true);
                return;
            }
            NotificarDatosGuardados(DbCore.setDataSet(dsBase,false), Tabla);
            base.Aceptar_Click(sender, e);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }
    }
}
