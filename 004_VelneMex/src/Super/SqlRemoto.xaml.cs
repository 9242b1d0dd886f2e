using System;
using System.Windows;
using VelneMex.Controles;

namespace VelneMex.Super
{
    /// <summary>
    /// Consulta SQL sobre la base de la autoescuela por la conexión en uso: en modo super la del
    /// servicio web SQL (DbCore.ConexionForzada), en la instalación la base SQL local.
    /// </summary>
    public partial class SqlRemoto : BaseListado
    {
        public SqlRemoto()
        {
            InitializeComponent();
            Tabla = "SqlRemoto";
            conBtnBuscar = false;
            conBtnDefecto = false;
            conBtnOrden = false;
            conBtnImprimir = false;
            conBtnNuevo = false;
            conBtnBaja = false;
        }

        private async void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TextBoxSql.Text))
                return;
            try
            {
                AsignarDataGrid(DataGrid1, await DbCore.getSqlRemoto(TextBoxSql.Text), false, true);
            }
            catch (Exception exc)
            {
                App.ShowException(exc);
            }
        }
    }
}
