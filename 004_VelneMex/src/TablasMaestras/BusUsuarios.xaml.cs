/*
 * Lists users for a search screen built on BaseListado, filtered by the user type check boxes,
 * section, profile and active state, and shows a text summary of the current filter. The selected
 * row's id (column 0) and "_UsuIdentificador" are written to DbCore.IdSeleccionado and the static
 * NombreSel, which the user detail screens read for their data and their title. Super users get
 * password-reset and log-in-as-service buttons, and for them a double-click logs in through
 * Super.BusAutoescuelas.LoginSuper when no code is selected. Other users get a fingerprint
 * attendance button, and a double-click opens the "Detalles" tab.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using VelneMex.Huellas;
using MahApps.Metro.IconPacks;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Lógica de interacción para BusUsuarios.xaml
    /// </summary>
    public partial class BusUsuarios : BaseListado
    {
        public BusUsuarios() : base()
        {
            InitializeComponent();
            Tabla = "Usuarios";
            // PrivilegiosTabla is set only when the users tab is limited to teachers.
            if (TabUsuarios.SoloProfesores)
            {
                PrivilegiosTabla = "Profesores";
            }
            conBtnBuscar = false;
            conBtnDefecto = false;

            // Only super users get the filter-only button.
            if (DbCore.EsSuper) ConBtnSoloFiltro();
        }

        protected override void CargarBotones()
        {
            if (DbCore.EsSuper)
            {
                Botonera.AddBoton("Reinicia|contraseña", PackIconModernKind.Key, ((b, c) =>
                {
                    DetUsuarios.ReiniciaPassword();
                }));
               
                //Acceder como con esta empresa/purser code, pero solo cuando se quiera acceder como empresa, y no como SUPER
                if (DbCore.SUsParCodeSeleccionada == 0) Botonera.AddBoton("Acceder como|servicio web", PackIconMaterialKind.React, ((b, c) =>
                {
                    Super.BusAutoescuelas.LoginSuper();
                }));
            }
            else
            {
                // The parent StackPanel of the new button is kept in BtnRegistrarAsistencia, so
                // later code can reach the whole button block and not just the button.
                var botReg = Botonera.AddBoton("Registrar|Asistencia", PackIconMaterialKind.Fingerprint, RegistrarAsistencia_Click);
                BtnRegistrarAsistencia = (StackPanel)botReg.Parent;
            }
        }

        /// <summary>
        /// Static so the detail screens can read the selected user's name; it is set both on
        /// selection and on double-click.
        /// </summary>
        public static string NombreSel = string.Empty;
        protected StackPanel BtnRegistrarAsistencia;
        /// <summary>
        /// Runs on load and again from each filter handler below, so every filter change queries
        /// the whole grid again.
        /// </summary>
        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            SetEventoEnviar(((b, c) =>
            {
                Enviar.PreEmisor.Abre("Usu", ((DataView)DataGrid1.ItemsSource).Table);
            }));

            // On the teacher-only tab, Gestión is forced off and locked before the query, so the
            // first flag passed below is false there.
            if (TabUsuarios.SoloProfesores)
            {
                CheckGestion.IsChecked = false;
                CheckGestion.IsEnabled = false;
            }


            string SecNombre = string.Empty;
            string UsPNombre = string.Empty;
            Guid Seccion = Guid.Empty;
            Guid Perfil = Guid.Empty;
            // A combo with no selection leaves Guid.Empty; for example, with no section chosen,
            // Seccion is sent as Guid.Empty and nothing is added to the summary.
            if (ComboSeccion.SelectedIndex >= 0)
            {
                Seccion = (Guid)ComboSeccion.SelectedValue;
                SecNombre = ", Seccion: " + ComboSeccion.Text;
            }

            if (ComboPerfil.SelectedIndex >= 0)
            {
                Perfil = (Guid)ComboPerfil.SelectedValue;
                UsPNombre = ", Perfil usuario: " + ComboPerfil.Text;
            }
            // ComboActivo's index is passed as it is, so it is -1 when nothing is picked.
            AsignarDataGrid(DataGrid1, await DbCore.getBusUsuario(CheckGestion.IsChecked.Value, CheckTeorica.IsChecked.Value, CheckPractica.IsChecked.Value, CheckBriraRa.IsChecked.Value, Seccion, Perfil, ComboActivo.SelectedIndex));
            // Each unchecked type adds a single space. With Gestión and Practica checked and no
            // other filter, the summary is "Tipos: Gestión  Practica", which keeps two inner
            // spaces after Trim.
            FiltroTexto = "Tipos: " + ((CheckGestion.IsChecked == true ? "Gestión " : " ") + (CheckTeorica.IsChecked == true ? "Teórica " : " ") + (CheckPractica.IsChecked == true ? "Practica " : " ") + (CheckBriraRa.IsChecked == true ? "BriraRa " : " ")).Trim() + SecNombre + UsPNombre + (ComboActivo.SelectedIndex >= 0 ? ", Activos: " + ComboActivo.Text : "");
            // The combos are filled only while they are empty, so the first query above runs with
            // no section or profile filter.
            if (ComboSeccion.Items.Count == 0)
            {
                ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, true));
                ComboUtils.CargaComboAsync(ComboPerfil, DbCore.getComboUsuarioPerfiles(true));
            }
        }

        private void RegistrarAsistencia_Click(object sender, RoutedEventArgs e)
        {
            ModalRecordFingerprint.Abre(false);
        }

        /// <summary>
        /// Each filter handler re-runs the full OnLoaded, including the base load.
        /// </summary>
        private async void CheckGestion_Click(object sender, RoutedEventArgs e)
        {
            await OnLoaded();
        }

        private async void ComboSeccion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
           await OnLoaded();
        }

        private async void CheckTeorica_Click(object sender, RoutedEventArgs e)
        {
            await OnLoaded();
        }

        private async void CheckBriraRa_Click(object sender, RoutedEventArgs e)
        {
            await OnLoaded();
        }

        protected override void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

            // Only a super user with no selected code (SUsParCodeSeleccionada == 0) logs in as the
            // double-clicked user; everyone else is sent to the detail tab.
            if (DbCore.SUsParCodeSeleccionada == 0 && DbCore.EsSuper)
            {
                if (DataGrid1.SelectedItem is DataRowView selIt)
                {
                    // Column 0 holds the row id, and a DBNull id is stored as Guid.Empty.
                    DbCore.IdSeleccionado = (selIt)[0] != DBNull.Value ? (Guid)(selIt)[0] : Guid.Empty;
                    NombreSel = selIt["_UsuIdentificador"].ToString();

                    Super.BusAutoescuelas.LoginSuper();

                }
                else Alertas.Toast("Por favor seleccione un usuario.");
            }
            else LanzaEnOtroHilo(300, ((b, c) =>
            {
                // The tab switch is deferred through LanzaEnOtroHilo, and if FindParentBaseTab
                // returns null, nothing happens.
                FindParentBaseTab()?.CambiarTab("Detalles");
            }));

        }

        protected override void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var d = sender as DataGrid;
            // When a change only removes items, such as a click that deselects the current row,
            // the removed row is selected again so the grid keeps a selection.
            if (d != null && e.AddedItems.Count == 0 && e.RemovedItems.Count > 0)
            {
                d.SelectedItem = e.RemovedItems[0];
            }

            if (e.AddedItems!=null && e.AddedItems.Count > 0)
            {
                var selectedItem = e.AddedItems[0] as System.Data.DataRowView;
                if (selectedItem != null)
                {
                    // This is the same id and name capture as on double-click, so the detail tabs
                    // follow the current row.
                    DbCore.IdSeleccionado = (selectedItem)[0] != DBNull.Value ? (Guid)(selectedItem)[0] : Guid.Empty;
                    NombreSel = selectedItem["_UsuIdentificador"].ToString();
                }
            }
        }
    }
}
