using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Listado de secciones; NombreSel guarda el nombre de la última elegida para los títulos de sus pestañas.
    /// </summary>
    public partial class BusSecciones : BaseListado
    {
        public static string NombreSel = String.Empty;

        public BusSecciones()
        {
            InitializeComponent();
            Tabla = "Secciones";
            conBtnBuscar = false;
        }

        protected async override Task OnLoaded()
        {
            await base.OnLoaded();
            AsignarDataGrid(DataGrid1, await DbCore.getBusSecciones(ComboActivo.SelectedIndex), true);
            FiltroTexto = (ComboActivo.SelectedIndex >= 0) ? "Activos: " + ComboActivo.Text : "";
        }

        protected override void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            base.DataGrid1_SelectionChanged(sender, e);
            if (e.AddedItems.Count == 0 || !(e.AddedItems[0] is DataRowView dr)) return;
            NombreSel = dr["SecNombre"].ToString();
        }
    }
}
