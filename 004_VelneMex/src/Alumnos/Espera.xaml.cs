/*
 * Shows the waiting list and whether the selected client is on it. A toolbar checkbox adds an
 * "Espera" row for the client, with its zone and the selected user, or deletes the client's row.
 * Up and down buttons move that row in the list order, and an observations button edits its note,
 * up to 150 characters. CargaDatos finds the row whose EspCliId matches the selected client, keeps
 * it in drSeleccionForzada and uses it to set the checkbox and enable the three buttons. Each
 * action ends by calling CargaDatos, and grid selection is forced back to that row.
 */
using Dal;
using VelneMex.Alumnos;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelneMex.Alumnos
{
    public partial class Espera : VelneMex.Controles.BaseDetalle
    {
        /// <summary>
        /// Created in code on first load; its checked state is recomputed by each CargaDatos.
        /// </summary>
        CheckBox CheckEspera;
        /// <summary>
        /// Panels holding the up, down and observations buttons, enabled or disabled together.
        /// </summary>
        StackPanel SpUp, SpDown, SpObs;
        /// <summary>
        /// The selected client's row in the list, or null when the client is not waiting; actions
        /// use its column 0 as the key.
        /// </summary>
        DataRowView drSeleccionForzada = null;

        public Espera()
        {
            InitializeComponent();
            Tabla = "Clientes"; // Forzamos el alumno
        }

        protected override async System.Threading.Tasks.Task OnLoaded()
        {
            // The checkbox and buttons are created only while PrimerLoaded is true.
            if (PrimerLoaded)
            {
                // Ponemos el check de lista de espera
                CheckEspera = new CheckBox();
                CheckEspera.Click += CheckEspera_Click;
                CheckEspera.Content = Traduce("Este alumno esta en lista de espera") + "  ";
                this.Botonera1.AddChildren(CheckEspera);

                // AddBoton's result is used only for its Parent, which is cast to StackPanel so
                // the whole panel can be disabled.
                SpUp = (StackPanel)this.Botonera1.AddBoton("", MahApps.Metro.IconPacks.PackIconModernKind.ArrowUp, Up_Click).Parent;
                SpDown = (StackPanel)this.Botonera1.AddBoton("", MahApps.Metro.IconPacks.PackIconModernKind.ArrowDown, Down_Click).Parent;
                SpObs= (StackPanel)this.Botonera1.AddBoton("Observaciones", MahApps.Metro.IconPacks.PackIconModernKind.Information, Obs_Click).Parent;

            }
            await base.OnLoaded();
        }

        private async void CheckEspera_Click(object sender, RoutedEventArgs e)
        {
            
            // IsChecked is a nullable bool, so only an explicit true adds the client.
            if(CheckEspera.IsChecked==true)
            {
                // Ponemos en espera
                DataTable tabla = await DbCore.getTable("Espera", DbCore.ConstanteNuevoId, "", "");
                // The new row gets the selected client, that client's zone and the selected user
                // before it is saved.
                tabla.Rows[0]["EspCliId"] = DbCore.IdSeleccionado;
                tabla.Rows[0]["EspZonId"] = DbCore.GetClienteZona(DbCore.IdSeleccionado);
                tabla.Rows[0]["EspUsuId"] = DbCore.UsuIdSeleccionada;
                DbCore.setDataTable(tabla); // lo GRABAMOS
            } else
            {
                // Quitamos de espera
                if (drSeleccionForzada == null) return;

                // The client's own row is deleted, found through drSeleccionForzada rather than
                // the grid selection.
                await DbCore.delRow("Espera", (Guid)drSeleccionForzada[0], "");
            }
            // Reloading resyncs the checkbox and buttons with what is now stored.
            CargaDatos();
        }


        private void DataGridEspera_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any change of selection is reset to drSeleccionForzada through LanzaEnOtroHilo; when
            // the client is not on the list that value is null, so the selection is cleared.
            LanzaEnOtroHilo((a, v) =>
             {
                 DataGridEspera.SelectedItem = drSeleccionForzada;
             });
        }


        protected override async System.Threading.Tasks.Task CargaDatos()
        {
            // Cleared first so that a client no longer on the list ends with the checkbox
            // unchecked.
            drSeleccionForzada = null;
            dsBase = new DataSet();
            // Lista de espera
            DataTable tabla = await DbCore.GetClienteEspera(DbCore.IdSeleccionado);
            this.DataGridEspera.DataContext = tabla.DefaultView;
            dsBase.Tables.Add(tabla);

            foreach(DataRowView dr in (DataView)this.DataGridEspera.DataContext)
            {
                // If several rows matched the client, the last one would be kept and selected.
                if((Guid)dr["EspCliId"]== DbCore.IdSeleccionado)
                {
                    drSeleccionForzada = dr;
                    this.DataGridEspera.SelectedItem = dr;
                    this.DataGridEspera.ScrollIntoView(dr);
                }
            }

            this.CheckEspera.IsChecked = drSeleccionForzada != null;

            // The three panels follow the checkbox, so actions on the client's row are only
            // available while it is on the list.
            SpUp.IsEnabled = CheckEspera.IsChecked == true;
            SpDown.IsEnabled = CheckEspera.IsChecked == true;
            SpObs.IsEnabled = CheckEspera.IsChecked == true;
        }

        protected async void Obs_Click(object sender, RoutedEventArgs e)
        {
            if (drSeleccionForzada == null) return;
            // A null result is treated as no change.
            string res= ModalTexto.Abre(drSeleccionForzada["EspObs"].ToString(), "Espera", "Observaciones (máx. 150 caracteres).");
            if(res!=null)
            {
                // Puede cambiar
                if(res.Length>150)
                {
                    Alertas.Aviso("Observaciones máximo 150 caracteres.");
                    return;
                }
                // primero guardamos 
                await DbCore.setCampoAsync("Espera", (Guid)drSeleccionForzada[0], "EspObs", res);
                CargaDatos();
            }
            

        }

        protected async void Up_Click(object sender, RoutedEventArgs e)
        {
            if (drSeleccionForzada == null) return;
            // Moves the client's row one place up, then reloads so the grid shows the new order.
            await DbCore.ordenRow("Espera", (Guid)drSeleccionForzada[0], TorleLio.dbAccess.DirOrden.Arriba, "", "", -1);
            CargaDatos();
        }

        protected async void Down_Click(object sender, RoutedEventArgs e)
        {
            if (drSeleccionForzada == null) return;
            // Same as Up_Click but moves the row one place down.
            await DbCore.ordenRow("Espera", (Guid)drSeleccionForzada[0], TorleLio.dbAccess.DirOrden.Abajo, "", "", -1);
            CargaDatos();
        }


        protected async override System.Threading.Tasks.Task<bool> NuevosDatos()
        {
            return await base.NuevosDatos();
        }

        private void DataGridEspera_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click opens the observations editor, which does nothing when the client is
            // not on the list.
            Obs_Click(null, null);
        }
            /// <summary>
            /// This view has no combos to load.
            /// </summary>
            protected async override System.Threading.Tasks.Task CargaCombos()
        {
            
        }
 
        /// <summary>
        /// Nothing is written here, since each action saves its own change immediately.
        /// </summary>
        protected override bool GrabaDatos()
        {
            
            return true;
        }

    }
}
