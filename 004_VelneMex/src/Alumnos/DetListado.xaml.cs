/*
 * Result page for the client listing. It shows the table that BusListado stored in the static
 * dtListado, or goes back to the Filtro page with a warning toast when the table is null or empty.
 * Its buttons print the listing, print letters from a renamed copy of the table, and open the
 * sender with the same rows.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Alertas;
using static VelneMex.Controles.Base;
using VelneMex.Enviar;
using VelneMex.Impresion;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Alumnos
{
    /// <summary>
    /// Lógica de interacción para DetListado.xaml
    /// </summary>
    public partial class DetListado : BaseListado
    {
        /// <summary>
        /// Static field shared with BusListado, which fills it before switching to this page.
        /// </summary>
        public static DataTable dtListado;

        public DetListado()
        {
            InitializeComponent();

            Tabla = "y cartas Clientes";

            conBtnBuscar = false;
            conBtnDefecto = false;
            conBtnOrden = false;
            conBtnBaja = false;
            conBtnNuevo = false;
            conBtnImprimir = false;

            IrAlumnosTabNombre = "Detalles";
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();

            if (dtListado == null || dtListado.Rows.Count == 0)
            {
                FindParentBaseTab()?.CambiarTab("Filtro");
                Alertas.Toast("No hay resultados", ToastTipos.Warning);
                return;
            }

            DataGrid1.DataContext = dtListado.DefaultView;
            LabelTotal.Content = "Nº de alumnos: " + dtListado.Rows.Count.ToString();
        }

        protected override void CargarBotones()
        {
            Botonera.AddBoton("Imprimir|Listado", MahApps.Metro.IconPacks.PackIconMaterialKind.ClipboardText, Imprimir_Click);
            Botonera.AddBoton("Imprimir|Cartas", MahApps.Metro.IconPacks.PackIconModernKind.Mail, ImprimirCartas_Click);
            BtnEnviar = Botonera.AddBoton("Enviar", MahApps.Metro.IconPacks.PackIconModernKind.MessageEmail, Enviar_Click);
            // The sender receives the shared table itself under the "Cli" key.
            SetEventoEnviar((object sender, EventArgs e) => PreEmisor.Abre("Cli", dtListado));
        }

        protected override void ImprimirCartas_Click(object sender, RoutedEventArgs e)
        {
            DataSet ds = new DataSet();
            // The table is copied because a DataTable can belong to only one DataSet. Renaming the
            // copy to "_Clientes" leaves the shared table unchanged.
            DataTable dtLocal = dtListado.Copy();
            dtLocal.TableName = "_Clientes";
            ds.Tables.Add(dtLocal);
            PreImpresion.Abre("Cartas", "Clientes", ds);
        }
    }
}
