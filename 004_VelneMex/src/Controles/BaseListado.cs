/*
 * Base for WPF list screens: it finds the FiltroBox and GDataGrid in its own visual tree and
 * rebuilds the toolbar (Botonera) on each load, choosing buttons from the conBtn flags. Rows
 * picked in the grid are written to the shared Base.DbCore.IdSeleccionado, which the delete,
 * default, order, letters and student actions then read. Actions that write data disable the
 * toolbar, do their work, then re-enable it and call OnLoaded again in a finally block. Automatic
 * search is debounced with a timer while a TextBox has focus, and the grid's DataContextChanged
 * event ends each search and its wait visuals.
 */
using static TorleLio.dbAccess;
using VelneMex.Impresion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Timers;
using System.ComponentModel;
using System.Data;
using System.Threading.Tasks;
using MahApps.Metro.IconPacks;
using VelneMex.Alumnos;
using TorleLio;

namespace VelneMex.Controles
{
    public class BaseListado : Base
    {
        /// <summary>
        /// Set true just before an immediate automatic search and cleared by Buscar_Click and by
        /// the grid's DataContextChanged; while it is true, the pending timer reschedules itself
        /// instead of searching.
        /// </summary>
        bool EnAutoBusqueda;
        /// <summary>
        /// When false, AutoBusqueda does nothing and the toolbar gets a "Filtrar" button, if
        /// conBtnBuscar is also set.
        /// </summary>
        protected bool ConAutoBusqueda { get; set; } = true;
        //Tiempos de espera reinicio busqueda
        Timer TimePendienteAutoBusqueda;
        /// <summary>
        /// Delay handed to LanzaEnOtroHilo before a deferred search; each new keystroke discards
        /// the running timer and starts this delay again.
        /// </summary>
        readonly int RetardoAutoBusqueda = 500;

        /// <summary>
        /// Looked up once, on the first OnLoaded that finds it, and prepared with this control.
        /// </summary>
        public FiltroBox Filtro;
        /// <summary>
        /// Found on the first OnLoaded that succeeds and kept, so its DataContextChanged handler is
        /// attached only once.
        /// </summary>
        private GDataGrid mGDataGrid;

        /// <summary>
        /// The conBtn flags are read every time OnLoaded builds the toolbar, so a change shows only
        /// after the next load; conBtnSalir counts only when conBtnAceptar is false.
        /// </summary>
        public bool conBtnSalir;
        public bool conBtnAceptar;
        public bool conBtnBuscar = true;
        public bool conBtnNuevo = true;
        public bool conBtnBaja = true;
        public bool conBtnOrden = true;
        public bool conBtnDefecto = true;
        public bool conBtnImprimir = true;
        public bool conBtnImprimirCartas;
        public bool conBtnAyuda = true;

        protected Button BtnNuevo;
        /// <summary>
        /// The Aceptar, Editar and Imprimir fields hold the StackPanel parent of each added button,
        /// so enabling or collapsing them affects the whole button container.
        /// </summary>
        protected StackPanel BtnAceptar;
        protected StackPanel BtnEditar;
        protected StackPanel BtnImprimir;

        /// <summary>
        /// Written as the only row of the "Filtro" table in the print DataSet.
        /// </summary>
        protected string FiltroTexto = string.Empty;
        /// <summary>
        /// Passed to defSeleccionado and ordenSeleccionado when setting the default or moving a
        /// record.
        /// </summary>
        protected string FiltroOrden = string.Empty;

        /// <summary>
        /// A non-empty value adds the "Ficha del alumno" button and routes grid double-clicks to
        /// IrAlumno.
        /// </summary>
        protected string IrAlumnosTabNombre = string.Empty;

        /// <summary>
        /// Forwarded to PreImpresion.Abre as EventoCargaDatos when printing.
        /// </summary>
        protected PreImpresion.EventHandlerAsync EventoImpCargaDatos;

        //Constructor
        public BaseListado()
        {
            //Creamos evento si no estamos en diseño
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                // Hooked only at run time; each Loaded event rebuilds the toolbar, so repeated
                // loads do not duplicate buttons.
                Loaded += new RoutedEventHandler(BaseBusqueda_Loaded);
            }
        }

        //Eventos básicos
        async void BaseBusqueda_Loaded(object sender, RoutedEventArgs e)
        {
            // A screen without view privilege gets only the privilege-request toolbar, and no data
            // is loaded.
            if (!NoVisible)
            {
                await OnLoaded();
            }
            else
            {
                OnLoadedNoVisible();
            }
        }

        /// <summary>
        /// After a 200 delay, focus moves to the next element in tab order.
        /// </summary>
        protected override void ContentRendered()
        {
            //Con un retardo cambiamos el focus
            LanzaEnOtroHilo(200, (b, c) =>
            {
                //Cambiamos el focus para poner el Filtro
                MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            });
        }

        /// <summary>
        /// Ends the grid's wait state, then binds the table's DefaultView only when it has rows. A
        /// null or empty table leaves the previous rows in place unless EmptyCleanDataGrid is true.
        /// For example, a query that returns 0 rows with the default arguments keeps showing the
        /// old list. The index is passed on to SeleccionaDataGrid.
        /// </summary>
        protected void AsignarDataGrid(DataGrid mDataGrid, DataTable dt, bool IrSeleccion = true, bool EmptyCleanDataGrid = false, int index = -1)
        {
            //visibilidad login
            EndWait(mDataGrid);
            if (dt?.Rows?.Count > 0)
            {
                mDataGrid.DataContext = dt.DefaultView;
                if (IrSeleccion)
                {
                    SeleccionaDataGrid(mDataGrid, index);
                }
            }
            else if (EmptyCleanDataGrid) //Solo si se pide se deja vacío
            {
                mDataGrid.DataContext = null;
            }
        }

        /* EVENTOS BÁSICOS */

        /// <summary>
        /// Al cambiar los datos o el filtro se recargará el contenido
        /// y se pondrá el foco en él
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual async void GComboActivo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rebuilds the whole toolbar through OnLoaded whenever the combo selection changes.
            await OnLoaded();
        }

        /// <summary>
        /// Eventos para la carga de datos
        /// </summary>
        /// <returns></returns>
        protected virtual async Task OnLoaded()
        {
            //Busca los componentes necesarios una sola vez
            if (Filtro == null)
            {
                //Buscamos Filtro
                Filtro = GetVisualChild<FiltroBox>(this);
                // While no FiltroBox is found, the lookup is repeated on every load.
                if (Filtro != null)
                {
                    Filtro.Prepara(this);
                }
            }

            if (mGDataGrid == null)
            {
                //Buscamos el datagrid
                mGDataGrid = GetVisualChild<GDataGrid>(this);
                if (mGDataGrid != null)
                {
                    // AutoBusqueda and the ordering buttons expect these lookups to have run,
                    // because they skip or query the Filtro and grid found here.
                    mGDataGrid.DataContextChanged += MGDataGrid_DataContextChanged;
                }
            }

            //Eventos de la botonera
            if (Botonera != null)
            {
                // Buttons are added in a fixed order: the CargarBotonesInicio hook,
                // Aceptar/Editar, Filtrar, Nuevo, Baja, Arriba/Abajo, Defecto, Ficha del alumno,
                // the CargarBotones hook, Imprimir, Cartas, a collapsed Enviar, then Soporte. An
                // exception is shown to the user and leaves the toolbar holding whatever was added
                // so far.
                try
                {
                    //Limpiamos la botonera y posteriormente preparamos la nuestra
                    Botonera.Clear();

                    //Buscamos en los hijos La botonera a preparar
                    CargarBotonesInicio();

                    //Primero el aceptar si hay
                    if (conBtnAceptar)
                    {
                        // In read-only mode Aceptar starts disabled, and only BtnEditar_Click
                        // enables it.
                        BtnAceptar = (StackPanel)Botonera.AddBoton("Aceptar", PackIconMaterialKind.Check, BtnAceptar_Click).Parent;
                        BtnEditar = (StackPanel)Botonera.AddBoton("Editar", PackIconModernKind.BadgeEdit, BtnEditar_Click).Parent;
                        BtnAceptar.IsEnabled = !SoloLectura;
                    }
                    else if (conBtnSalir)
                    {
                        // The exit-only variant adds Aceptar without Editar and is not disabled by
                        // SoloLectura.
                        BtnAceptar = (StackPanel)Botonera.AddBoton("Aceptar", PackIconMaterialKind.Check, BtnAceptar_Click).Parent;
                    }

                    //Buscar
                    if (conBtnBuscar && !ConAutoBusqueda)
                    {
                        // An explicit filter button appears only when automatic search is off.
                        Botonera.AddBoton("Filtrar", PackIconModernKind.Filter, Buscar_Click, true);
                    }

                    //Nuevo
                    if (conBtnNuevo)
                    {
                        // BtnNuevo keeps the Button itself, unlike the fields that keep its parent
                        // panel.
                        BtnNuevo = Botonera.AddBoton("Nuevo", PackIconModernKind.New, Nuevo_Registro_ClickAsync);
                    }

                    //Baja
                    if (conBtnBaja)
                    {
                        Botonera.AddBoton("Baja", PackIconModernKind.Delete, Baja_Click);
                    }

                    //Ordenes
                    if (conBtnOrden)
                    {
                        Botonera.AddBoton("Arriba", PackIconModernKind.MoveUp, Arriba_Click);
                        Botonera.AddBoton("Abajo", PackIconModernKind.MoveDown, Abajo_Click);
                    }

                    //Por defecto
                    if (conBtnDefecto)
                    {
                        Botonera.AddBoton("Defecto", PackIconModernKind.DestinationFlag, Defecto_Click);
                    }

                    //Opción para ir a la ficha del alumno
                    if (IrAlumnosTabNombre != string.Empty)
                    {
                        Botonera.AddBoton("Ficha del|alumno", PackIconModernKind.SocialPerson, IrAlumno_Click);
                        // The double-click handler is detached and attached again each time the toolbar
                        // is rebuilt, so the grid keeps a single subscription.
                        if (mGDataGrid != null)
                        {
                            mGDataGrid.MouseDoubleClick -= IrAlumno_MouseDoubleClick;
                            mGDataGrid.MouseDoubleClick += IrAlumno_MouseDoubleClick;
                        }
                    }

                    //Preparaciones individuales y posteriormente cargar las últimas
                    CargarBotones();

                    //Imprimir
                    if (conBtnImprimir)
                    {
                        // Imprimir is added after the CargarBotones hook, so buttons from that
                        // hook appear before it.
                        BtnImprimir = (StackPanel)Botonera.AddBoton("Imprimir", PackIconMaterialKind.PrinterSettings, Imprimir_Click).Parent;
                    }

                    if (conBtnImprimirCartas)
                    {
                        Botonera.AddBoton("Cartas e|informes", PackIconModernKind.AppInfo, ImprimirCartas_Click);
                        Botonera.AddBoton("Impresos|oficiales", PackIconModernKind.Applications, ImprimirImpresos_Click);
                    }

                    //Enviar
                    BtnEnviar = Botonera.AddBoton("Enviar", PackIconModernKind.Share, Enviar_Click);
                    ((StackPanel)BtnEnviar.Parent).Visibility = Visibility.Collapsed;

                    if (conBtnAyuda)
                    {
                        Botonera.AddBoton("Soporte|Incidencias", PackIconModernKind.Reload, AbrirAyuda);
                    }
                }
                catch (Exception ex)
                {
                    App.ShowException(ex);
                }
            }
        }
        /// <summary>
        /// Añadir botones en la botonera
        /// </summary>
        protected virtual void CargarBotonesInicio()
        {
            //Se cargan los botones previos
        }
        /// <summary>
        /// Añadir botones en la botonera
        /// </summary>
        protected virtual void CargarBotones()
        {
            //Se cargan los botones posteriores
        }

        /// <summary>
        /// Requires the Modificar privilege, then leaves read-only mode by hiding the Editar panel
        /// and enabling Aceptar; BtnEditar exists only when conBtnAceptar built it.
        /// </summary>
        protected virtual void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (PedirPrivilegio(GetCode(), TiposPrivilegio.Modificar))
            {
                SoloLectura = false;
                BtnEditar.Visibility = Visibility.Collapsed;
                BtnAceptar.IsEnabled = true;
            }
        }

        /// <summary>
        /// Once Acceder is granted, NoVisible is cleared and OnLoaded runs inside the
        /// LanzaEnOtroHilo callback; its Task is not awaited there.
        /// </summary>
        public virtual void BtnPrivilegioVisualizar_Click(object sender, RoutedEventArgs e)
        {
            if (PedirPrivilegio(GetCode(), TiposPrivilegio.Acceder))
            {
                NoVisible = false;
                LanzaEnOtroHilo((b, c) =>
                {
                    OnLoaded();
                });
            }
        }

        protected bool HaySeleccion
        {
            // Guid.Empty in the shared selection is what every "No hay selección" check treats as
            // nothing selected.
            get { return Base.DbCore.IdSeleccionado != Guid.Empty; }
        }

        /* EVENTOS BÁSICOS */
        protected virtual void BtnAceptar_Click(object sender, RoutedEventArgs e)
        {
            // If no parent BaseTab is found, the click does nothing.
            FindParentBaseTab()?.CambiarTab("Listado");
        }

        /// <summary>
        /// Buscar por filtro esecificado
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void Buscar_Click(object sender, RoutedEventArgs e)
        {
            // The base version only clears EnAutoBusqueda; AutoBusqueda and the pending timer both
            // call this method, so they reach whatever search an override adds.
            EnAutoBusqueda = false;
        }

        /// <summary>
        /// Imprimir los datos del filtro
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void Imprimir_Click(object sender, RoutedEventArgs e)
        {
            //Posibles filtrados
            var filtroDatagrids = new List<DataView>();
            //Comprobamos que hay datos
            var hayDatos = false;
            // The DataView of every DataGrid in Content is collected, empty ones included;
            // printing stops only when all of them are empty. For example, grids with 0 and 3 rows
            // both go to the report.
            foreach (DataGrid data in FindVisualChildren<DataGrid>(Content))
            {
                if (data.DataContext is DataView filtroDetalle)
                {
                    if (filtroDetalle.Count > 0)
                    {
                        hayDatos = true;
                    }
                    filtroDatagrids.Add(filtroDetalle);
                }
            }
            if (!hayDatos)
            {
                Alertas.Toast("No hay datos para imprimir", ToastTipos.Warning);
                return;
            }
            //Y añadimos el resumen de los filtros
            var ds = new DataSet();
            if (filtroDatagrids.Count > 0)
            {
                // The report gets a one-row, one-column table carrying the current filter summary.
                ds.Tables.Add("Filtro");
                ds.Tables["Filtro"].Columns.Add("FiltroTexto");
                ds.Tables["Filtro"].Rows.Add(FiltroTexto);
            }
            // The report is identified by NombreTab and Tabla, and all collected views are passed
            // as dws.
            PreImpresion.Abre(NombreTab, Tabla, ds, EventoCargaDatos: EventoImpCargaDatos, dws: filtroDatagrids.ToArray());
        }

        protected virtual void ImprimirCartas_Click(object sender, RoutedEventArgs e)
        {
            // Letters and official forms need a selected record, but the DataSet they pass is
            // empty.
            if (Base.DbCore.IdSeleccionado == Guid.Empty)
            {
                Alertas.Toast("No hay selección", ToastTipos.Warning);
                return;
            }
            PreImpresion.Abre("Cartas", "Clientes", new DataSet());
        }

        protected virtual void ImprimirImpresos_Click(object sender, RoutedEventArgs e)
        {
            if (Base.DbCore.IdSeleccionado == Guid.Empty)
            {
                Alertas.Toast("No hay selección", ToastTipos.Warning);
                return;
            }
            PreImpresion.Abre("Impresos", "oficiales", new DataSet());
        }

        protected virtual void Nuevo_Registro_ClickAsync(object sender, RoutedEventArgs e)
        {
            // Sets the shared selection to ConstanteNuevoId and switches to Detalles; the
            // try/finally re-enables the toolbar even if the tab change throws.
            if (PedirPrivilegio(GetCode(), TiposPrivilegio.Alta))
            {
                Botonera.IsEnabled = false;
                try
                {
                    Base.DbCore.IdSeleccionado = Base.DbCore.ConstanteNuevoId;
                    var tab = FindParentBaseTab();
                    tab?.CambiarTab("Detalles");
                }
                finally
                {
                    Botonera.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Needs a selection and the Baja privilege. When default handling is on and the record is
        /// the default, a stronger confirmation is shown and the default mark is removed before the
        /// record is deleted. After deletion the selection is cleared and the change is notified
        /// for Tabla. The finally block re-enables and reloads the toolbar even when the user
        /// cancels.
        /// </summary>
        protected virtual async void Baja_Click(object sender, RoutedEventArgs e)
        {
            if (!HaySeleccion)
            {
                Alertas.Toast("No hay selección");
                return;
            }
            if (PedirPrivilegio(GetCode(), TiposPrivilegio.Baja))
            {
                //Lanzamos UI con escritura
                Botonera.IsEnabled = false;
                try
                {
                    //Obtenemos el permiso de forma bloqueante
                    if (conBtnDefecto && await Base.DbCore.IsDefecto(Tabla))
                    {
                        if (await Alertas.Pregunta("Es la opción por defecto." +
                                "¿Está seguro de querer ELIMINAR?\n\n" +
                                "(No podrá revertir esta acción)") ==
                                    MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                        {
                            //Borramos el idSeleccionado de defecto
                            await Base.DbCore.defSeleccionadoBaja(Tabla);
                            await AccionBaja();
                            Base.DbCore.IdSeleccionado = Guid.Empty;
                            // The notification runs whether AccionBaja deleted the record or only
                            // deactivated it, because AccionBaja returns no result.
                            NotificarDatosGuardados(1, new[] { Tabla });
                        }
                    }
                    else if (await Alertas.Pregunta("¿Está seguro de querer ELIMINAR?\n\n" +
                        "(No podrá revertir esta acción)") ==
                        MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                    {
                        await AccionBaja();
                        Base.DbCore.IdSeleccionado = Guid.Empty;
                        NotificarDatosGuardados(1, new[] { Tabla });
                    }
                }
                finally
                {
                    Botonera.IsEnabled = true;
                    //Salimos del UI con escritura
                    await OnLoaded();
                }
            }
        }

        protected virtual async Task AccionBaja()
        {
            // When delSeleccionado returns false, the message tells the user the record was
            // deactivated instead.
            if (await DbCore.delSeleccionado(Tabla))
            {
                Alertas.Toast("Eliminado con éxito", ToastTipos.Success);
            }
            else
            {
                Alertas.Toast("No se ha podido eliminar, pero se ha desactivado con éxito\n\n" +
                    "(Posiblemente este asignado y por ese motivo no se puede eliminar)");
            }
        }

        protected virtual async void Defecto_Click(object sender, RoutedEventArgs e)
        {
            if (!HaySeleccion)
            {
                Alertas.Toast("No hay selección");
                return;
            }
            //Lanzamos UI con escritura
            Botonera.IsEnabled = false;
            try
            {
                // The selected record becomes the default within the current FiltroOrden scope;
                // the toolbar is reloaded afterwards in every case.
                await Base.DbCore.defSeleccionado(Tabla, FiltroOrden);
            }
            finally
            {
                Botonera.IsEnabled = true;
                await OnLoaded();
            }
        }

        protected virtual async void Abajo_Click(object sender, RoutedEventArgs e)
        {
            if (!HaySeleccion)
            {
                Alertas.Toast("No hay selección");
                return;
            }
            //Lanzamos UI con escritura
            Botonera.IsEnabled = false;
            try
            {
                //Cogemos el posible índice en la combobox
                int index = -1;
                // The selected index of a GComboActivo inside the filter is passed along, or -1
                // when there is none; for example, a combo on its second item sends index 1.
                var combo = GetVisualChild<GComboActivo>(Filtro);
                if (combo != null)
                {
                    index = combo.SelectedIndex;
                }
                await DbCore.ordenSeleccionado(Tabla, DirOrden.Abajo, FiltroOrden, index);
            }
            finally
            {
                Botonera.IsEnabled = true;
                await OnLoaded();
            }
        }

        protected virtual async void Arriba_Click(object sender, RoutedEventArgs e)
        {
            if (!HaySeleccion)
            {
                Alertas.Toast("No hay selección");
                return;
            }
            //Lanzamos UI con escritura
            Botonera.IsEnabled = false;
            try
            {
                //Cogemos el posible índice en la combobox
                int index = -1;
                // Same flow as Abajo_Click, moving the record in the opposite direction.
                var combo = GetVisualChild<GComboActivo>(Filtro);
                if (combo != null)
                {
                    index = combo.SelectedIndex;
                }
                await DbCore.ordenSeleccionado(Tabla, DirOrden.Arriba, FiltroOrden, index);
            }
            finally
            {
                Botonera.IsEnabled = true;
                await OnLoaded();
            }
        }

        /// <summary>
        /// Al seleccionar una línea del grid
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //Evitamos selección nula
            if (sender is DataGrid dataGrid && e.AddedItems.Count == 0 && e.RemovedItems.Count > 0)
            {
                // If a change only removed items, the first removed row is selected again, so the
                // grid is never left empty. This raises SelectionChanged again, this time with an
                // added row.
                dataGrid.SelectedItem = e.RemovedItems[0];
            }
            // Column 0 of the row is taken as its Guid id, and DBNull becomes Guid.Empty. The
            // photo and tab names are refreshed through LanzaEnOtroHilo afterwards.
            if (e.AddedItems != null && e.AddedItems.Count > 0 &&
                e.AddedItems[0] is DataRowView dr)
            {
                //Constante de Seleccionado
                DbCore.IdSeleccionado = dr[0] != DBNull.Value ? (Guid)dr[0] : Guid.Empty;
                //Asincrono en el rowChange
                LanzaEnOtroHilo((b, c) =>
                {
                    //Carga de la imagen
                    CargaFoto(DbCore.IdSeleccionado);
                    FindParentBaseTab()?.ActualizaNombreTabs();
                });
            }
        }

        protected virtual void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click opens the Detalles tab for the row already stored by
            // SelectionChanged.
            FindParentBaseTab()?.CambiarTab("Detalles");
        }

        protected virtual void IrAlumno_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The double-click and the toolbar button both open the student record for the grid
            // found in OnLoaded.
            IrAlumno(mGDataGrid, IrAlumnosTabNombre);
        }

        protected virtual void IrAlumno_Click(object sender, RoutedEventArgs e)
        {
            IrAlumno(mGDataGrid, IrAlumnosTabNombre);
        }

        protected virtual void IrAlumno(DataGrid mDataGrid, string TabNombre)
        {
            // Column 0 must hold a non-empty Guid, and a DBNull value fails the type check. If
            // column 1 also holds a Guid it is passed as the second id, otherwise Guid.Empty is
            // passed. For example, (idA, DBNull) opens (idA, Empty) and (idA, idB) opens (idA,
            // idB).
            if (mDataGrid.SelectedItem is DataRowView seleccionado)
            {
                //Comprobamos que el id es un guid y que no es DBNull
                if (seleccionado[0].GetType() != typeof(Guid) || seleccionado[0] == DBNull.Value || (Guid)seleccionado[0] == Guid.Empty)
                {
                    Alertas.Toast("La selección no es un alumno");
                    return;
                }
                //generar tab Alumnos
                //usamos el guid que nos manden (detectamos el detalle o el pago por si acaso)

                //viene detalle
                if (seleccionado[1].GetType() != typeof(Guid) || seleccionado[1] == DBNull.Value)
                {
                    TabAlumnos.Abrir(TabNombre, (Guid)seleccionado[0], Guid.Empty,
                        (b, c) =>
                        {
                            // Whenever TabAlumnos invokes this callback, this list is refreshed
                            // through AutoBusqueda.
                            AutoBusqueda();
                        });
                }
                else
                {
                    //viene pago
                    TabAlumnos.Abrir(TabNombre, (Guid)seleccionado[0], (Guid)seleccionado[1],
                        (b, c) =>
                        {
                            AutoBusqueda();
                        });
                }
            }
            else
            {
                Alertas.Toast("Es necesario una selección");
            }
        }

        /// <summary>
        /// Copies the new row count into Filtro.nReg, ignoring errors such as a context that is not
        /// a DataView. It then clears EnAutoBusqueda so a deferred search may run, and ends the
        /// wait visuals on the grid and toolbar.
        /// </summary>
        private void MGDataGrid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            //Pasamos el número de registros
            try
            {
                if (Filtro != null && mGDataGrid.DataContext != null)
                    Filtro.nReg = ((DataView)mGDataGrid.DataContext).Count;
            }
            catch { }

            EnAutoBusqueda = false;
            if (mGDataGrid != null)
            {
                EndWait(mGDataGrid);
            }
            if (Botonera != null)
            {
                EndWait(Botonera);
            }

        }

        /// <summary>
        /// Búsquedas automáticas
        /// </summary>
        public virtual void AutoBusqueda()
        {
            // Nothing happens without a Filtro or when automatic search is off. Otherwise the grid
            // and toolbar enter their wait state: the grid's wait ends when its DataContext
            // changes, and the toolbar's wait ends right after an immediate search.
            if (Filtro != null)
            {
                //Si se debe buscar luego abortamos ya que no queremos lanzar una Busqueda ahora
                if (!ConAutoBusqueda)
                {
                    return;
                }

                //Cambios visuales en el grid
                if (mGDataGrid != null)
                {
                    Wait(mGDataGrid);
                }

                //Cambios visuales en la botonera
                if (Botonera != null)
                {
                    Wait(Botonera);
                }

                /*Si no estamos dentro del datagrid o del combo buscamos en cada pulsación de teclas*/
                if (System.Windows.Input.Keyboard.FocusedElement is TextBox)
                {
                    LanzaBusquedaPendiente();
                    return;
                }
                //Lanzamos bùsqueda
                EnAutoBusqueda = true;
                Buscar_Click(null, null);
                if (Botonera != null)
                {
                    EndWait(Botonera);
                }
            }
        }

        /// <summary>
        /// The existing timer is stopped and disposed before a new one is created. When the timer
        /// fires, it reschedules itself while an immediate automatic search is still running
        /// (EnAutoBusqueda true); otherwise it calls Buscar_Click.
        /// </summary>
        void LanzaBusquedaPendiente()
        {
            //Se inicializa el evento para la busqueda de forma recursiva
            if (TimePendienteAutoBusqueda != null)
            {
                TimePendienteAutoBusqueda.Stop();
                TimePendienteAutoBusqueda.Dispose();
                TimePendienteAutoBusqueda = null;
            }
            //Retraso para ir buscando de forma automática
            TimePendienteAutoBusqueda = LanzaEnOtroHilo(RetardoAutoBusqueda, (b, c) =>
            {
                if (EnAutoBusqueda)
                {
                    //Si no ha terminado la consulta reiniciamos la cuenta
                    LanzaBusquedaPendiente();
                }
                else //sino permitimos la busqueda pendiente
                {
                    Buscar_Click(null, null);
                }
            });
        }

        protected void ComprobarSeleccion()
        {
            //Tenemos que ir al listado
            if (Base.DbCore.IdSeleccionado == Guid.Empty)
            {
                // With no selection, the user is sent back to Listado and shown a warning.
                SinSeleccion();
            }
        }
        protected virtual void VolverListado()
        {
            FindParentBaseTab()?.CambiarTab("Listado");
        }

        protected virtual void SinSeleccion()
        {
            VolverListado();
            Alertas.Toast("No hay selección", ToastTipos.Warning);
        }

        protected void ConBtnSoloFiltro()
        {
            // Only the toolbar built by a later OnLoaded is affected, so derived screens call this
            // before loading.
            conBtnOrden = false;
            conBtnDefecto = false;
            conBtnNuevo = false;
            conBtnBaja = false;
        }

        /// <summary>
        /// Al no ser visible cargamos un botón solicitando el privilegio y salimos del evento
        /// </summary>
        void OnLoadedNoVisible()
        {
            // The normal toolbar is replaced by a label and a button that asks for the view
            // privilege.
            Botonera.Clear();
            Botonera.AddBoton("No tienes privilegio para visualizar");
            Botonera.AddBoton("Pedir privilegio", PackIconMaterialKind.Check, BtnPrivilegioVisualizar_Click);
        }
    }
}
