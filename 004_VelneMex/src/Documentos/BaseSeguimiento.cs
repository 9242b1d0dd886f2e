using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using TorleLio;
using VelneMex.Controles;

namespace VelneMex.Documentos
{
    /// <summary>
    /// Seguimientos del registro seleccionado de DocTabla, en la línea de DetDocumentos: cada Seg* fija su tabla.
    /// </summary>
    public class BaseSeguimiento : BaseListado
    {
        public static string DocTabla = string.Empty;

        private static string _DocNombre = string.Empty;

        public static string DocNombre
        {
            get => _DocNombre != string.Empty ? _DocNombre : DocTabla;
            set => _DocNombre = value;
        }

        private readonly GDataGrid DataGrid1 = new GDataGrid { IsReadOnly = true, AutoGenerateColumns = true };

        public BaseSeguimiento()
        {
            Tabla = "Seguimientos";
            conBtnOrden = false;
            conBtnDefecto = false;
            conBtnImprimir = false;
            Content = DataGrid1;
            DataGrid1.MouseDoubleClick += (s, e) =>
            {
                if (DataGrid1.SelectedItem is DataRowView Fila)
                    Abre((Guid)Fila["SegId"]);
            };
        }

        protected override async Task OnLoaded()
        {
            if (DbCore.IdSeleccionado == Guid.Empty)
            {
                SinSeleccion();
                return;
            }
            await base.OnLoaded();
            AsignarDataGrid(DataGrid1, await DbCore.getSeguimientos(DocTabla, DbCore.IdSeleccionado));
        }

        protected override void Nuevo_Registro_ClickAsync(object sender, RoutedEventArgs e)
        {
            if (PedirPrivilegio(GetCode(), TiposPrivilegio.Alta))
                Abre(DbCore.ConstanteNuevoId);
        }

        /// <summary>Abre el seguimiento SegId (o uno nuevo del registro) y lo graba al aceptar.</summary>
        private async void Abre(Guid SegId)
        {
            var Campos = new CamposSeguimiento { SegId = SegId };
            if (new BaseModal().Abre("Seguimiento", new BaseControlModal { Content = Campos }) == true)
                Campos.Graba();
            await OnLoaded();
        }
    }
}
