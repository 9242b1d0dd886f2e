/*
 * Hosts a set of tabs whose contents are built only when a tab is selected: subclasses register
 * tabs with AddBase, which keeps the BaseTabItem list and TabControl1's items aligned by index. On
 * a selection change, TabControl_SelectionChanged calls ContenidoTab, which disposes the previous
 * content and creates the new one through the selected item's parameterless constructor. When
 * ConBusqueda is set, the content of tab 0 is cached instead of recreated. Items_CurrentChanging
 * can veto leaving the current tab and records the tab to return to in FuerzaTab.
 * ActualizaNombreTabs appends counts to some headers, and the static flags are shared by every
 * instance.
 */
using System;
using TorleLio;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using VelneMex.Super;

namespace VelneMex.Controles
{
    /// <summary>
    /// Lógica de interacción para BaseTab.xaml
    /// </summary>
    public partial class BaseTab : Base
    {
        /// <summary>
        /// Cached instance for tab 0 when ConBusqueda is set; ContenidoTab reuses it across tab
        /// switches instead of disposing it, so only Dispose releases it.
        /// </summary>
        private Base mBusControl;

        /// <summary>
        /// Describes one tab: the untranslated name, the control type instantiated on selection,
        /// and whether that control is wrapped in a ScrollViewer.
        /// </summary>
        public class BaseTabItem
        {
            /// <summary>
            /// Leaves Tipo null and NombreOriginal empty, so the caller must set both before the
            /// item is added.
            /// </summary>
            public BaseTabItem()
            {
            }

            public BaseTabItem(string Nombre, Type Tipo, bool ConScroll = true)
            {
                this.NombreOriginal = Nombre;
                this.Tipo = Tipo;
                this.ConScroll = ConScroll;
            }

            /// <summary>
            /// Translated on every read, while NombreOriginal stays untranslated and is what
            /// ActualizaNombreTabs, GetnTab and CambiarTab match against.
            /// </summary>
            public virtual string Nombre => Traductor.Traduce(this.NombreOriginal);

            public Type Tipo;

            public bool ConScroll = true;

            public string NombreOriginal = string.Empty;
        }

        /// <summary>
        /// Entry i describes TabControl1 item i; AddBase and Ordena change both lists together, and
        /// every index-based lookup here relies on that.
        /// </summary>
        private readonly List<BaseTabItem> Items = new List<BaseTabItem>();

        /// <summary>
        /// Read only when a TabItem is created, so changing it after AddBase leaves existing tabs
        /// at their old width.
        /// </summary>
        protected int TabWidth { get; set; } = 200;
        public bool ConFoto { get; set; } = true;
        protected bool ConBusqueda = true;

        public BaseTab(): base()
        {
            this.InitializeComponent();

            // Super users get 60; everyone else gets the local "AutoSalida" setting, defaulting to
            // 5.
            AutoSalida = DbCore.EsSuper ? 60 : ConfigLocal.Read("AutoSalida", 5);

            // Runs on load rather than in the constructor, so ConFoto set by a subclass or caller
            // after construction still takes effect. When nested in a parent master tab, the back
            // tile is hidden and disabled and the label shrinks by the icon's left margin.
            Loaded += (b, c) =>
            {
                if (FindParentBaseMasterTab() != null)
                {
                    MainPanel.Background = null;
                    LabelVolver.Width -= IcoVolver.Margin.Left;
                    IcoVolver.Visibility = System.Windows.Visibility.Collapsed;
                    TileVolver.IsEnabled = false;
                }
                if (!ConFoto)
                {
                    Foto.Visibility = System.Windows.Visibility.Collapsed;
                    Botonera1.Margin = new System.Windows.Thickness(0);
                }
            };
            Unloaded += (b, c) =>
            {
                // Static flags: the search refresh request is cleared unless EspecialClientes was
                // on, and EspecialClientes is then reset either way, which affects every other
                // BaseTab too.
                if (!EspecialClientes) NecesitaActualizacionBusqueda = false;
                EspecialClientes = false;
            };
            // Hooks the items view's CurrentChanging so a tab switch can be cancelled before it
            // happens, not undone afterwards.
            this.TabControl1.Items.CurrentChanging += Items_CurrentChanging;
        }

        public void ActualizaNombreTabs()
        {
            // Deferred through LanzaEnOtroHilo with 500. Each header of interest is rebuilt as the
            // translated name plus a counter suffix; for example three visible documents give
            // "Documentos (3x)" in the current language. An empty suffix restores the plain name,
            // and tabs with other names keep their header.
            Base.LanzaEnOtroHilo(500, (b, c) =>
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    TabItem IT = ((TabItem)TabControl1.Items.GetItemAt(i));
                    BaseTabItem t = Items[i];
                    // Titulo holds translated text, so this check only matches when the translated
                    // title ends with this Spanish text.
                    if (this.Titulo.EndsWith("Solapamiento de diario"))
                    {
                        if (t.NombreOriginal == "Profesores")
                        {
                            IT.Header = t.Nombre + NombreTabProfesores;
                        }
                        if (t.NombreOriginal == "Vehículos")
                        {
                            IT.Header = t.Nombre + NombreTabVehiculos;
                        }
                    }
                    if (t.NombreOriginal == "Documentos")
                    {
                        IT.Header = t.Nombre + NombreTabDocumentos;
                    }
                    if (t.NombreOriginal == "Seguimientos")
                    {
                        IT.Header = t.Nombre + NombreTabSeguimientos;
                    }
                    if (t.NombreOriginal == "Tarifas")
                    {
                        IT.Header = t.Nombre + NombreTarifas;
                    }
                    if (t.NombreOriginal == "Tarifas")
                    {
                        IT.Header = t.Nombre + NombreTarifas;
                    }
                    // The receipt and invoice counters are shown only while the static
                    // EspecialClientes flag is on.
                    if (EspecialClientes)
                    {
                        if (t.NombreOriginal == "Recibos")
                        {
                            IT.Header = t.Nombre + NombreTabRecibos;
                        }
                        if (t.NombreOriginal == "Facturas")
                        {
                            IT.Header = t.Nombre + NombreTabFacturas;
                        }
                    }
                    if (DbCore.EsSuper)
                    {
                        if (t.NombreOriginal == "Conexiones")
                        {
                            IT.Header = t.Nombre + NombreTabConexiones;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Static, so they are shared across all BaseTab instances and survive individual tabs
        /// being unloaded.
        /// </summary>
        public static bool EspecialClientes = false;
        public static Guid CliIdSeleccionado = Guid.Empty;
        public static bool NecesitaActualizacionBusqueda = false;
        public static bool NecesitaActualizacionTuAuto = true;

        private string NombreTarifas
        {
            get
            {
                // A marker " (!)" is added when IsUpdateTarifaNoAsync reports true for the
                // selected record. It is awaited off the UI thread, which this handler holds.
                var NumAsync = System.Threading.Tasks.Task.Run(() => DbCore.IsUpdateTarifaNoAsync(DbCore.IdSeleccionado, Guid.Empty, Guid.Empty)).Result;
                if (!NumAsync) return string.Empty;
                return " (!)";
            }
        }
        /// <summary>
        /// Looks in DbCore.DirDocs for subdirectories whose names end with the selected id. It
        /// counts the non-hidden files of the first match only; for example two visible files and
        /// one hidden file give " (2x)". A missing folder or zero files gives an empty suffix.
        /// </summary>
        private string NombreTabDocumentos
        {
            get
            {
                string tabName = string.Empty;
                int numDocs = 0;
                if (!System.IO.Directory.Exists(DbCore.DirDocs)) return tabName;
                var subDirs = System.IO.Directory.GetDirectories(DbCore.DirDocs, "*" + DbCore.IdSeleccionado.ToString());
                if (subDirs.Any() && System.IO.Directory.Exists(subDirs[0]))
                {
                    var files = System.IO.Directory.GetFiles(subDirs[0], "*.*");
                    foreach (var f in files) if (!Base.FileIsHidden(f)) numDocs++;
                }
                if (numDocs <= 0) return tabName;
                return tabName + " (" + numDocs + "x)";
            }
        }
        /// <summary>
        /// Any count of zero or less yields an empty suffix rather than " (0x)".
        /// </summary>
        private string NombreTabSeguimientos
        {
            get
            {
                string tabName = string.Empty;
                int numSeguimientos = DbCore.getNumSeguimientos();
                if (numSeguimientos <= 0) return tabName;
                return tabName + " (" + numSeguimientos + "x)";
            }
        }
        private string NombreTabFacturas
        {
            get
            {
                string tabName = string.Empty;
                int numFacturas = DbCore.getNumFacturas();
                if (numFacturas <= 0) return tabName;
                return tabName + " (" + numFacturas + "x)";
            }
        }
        private string NombreTabRecibos
        {
            get
            {
                string tabName = string.Empty;
                int numRecibos = DbCore.getNumRecibos();
                if (numRecibos <= 0) return tabName;
                return tabName + " (" + numRecibos + "x)";
            }
        }
        /// <summary>
        /// Counts overlaps for the zone of the selected section, looked up from Secciones.SecZonId.
        /// The first argument is whether the user may view all zones, and false selects this tab's
        /// variant.
        /// </summary>
        private string NombreTabProfesores
        {
            get
            {
                string tabName = string.Empty;
                int numSolapamientos = DbCore.getNumSolapamientosNoAsync(
                    GetPrivilegio("DiarioTodasZonas", TiposPrivilegio.Visualizar),
                    (Guid)DbCore.GetCampoNoAsync("Secciones", "SecZonId", DbCore.SecIdSeleccionada, null), false);
                if (numSolapamientos <= 0) return tabName;
                return tabName + " (" + numSolapamientos + "x)";
            }
        }
        /// <summary>
        /// Same overlap count as NombreTabProfesores, but with the final argument true.
        /// </summary>
        private string NombreTabVehiculos
        {
            get
            {
                string tabName = string.Empty;
                int numSolapamientos = DbCore.getNumSolapamientosNoAsync(
                    GetPrivilegio("DiarioTodasZonas", TiposPrivilegio.Visualizar),
                    (Guid)DbCore.GetCampoNoAsync("Secciones", "SecZonId", DbCore.SecIdSeleccionada, null), true);
                if (numSolapamientos <= 0) return tabName;
                return tabName + " (" + numSolapamientos + "x)";
            }
        }
        private string NombreTabConexiones
        {
            get
            {
                string tabName = string.Empty;
                int numConexiones = VelneMex.Super.Conexiones.numConexiones;
                if (numConexiones <= 0) return tabName;
                return tabName + " (" + numConexiones + "x)";
            }
        }

        /// <summary>
        /// Header is the translated name at the moment of adding; ActualizaNombreTabs later
        /// rewrites it only for the names it knows.
        /// </summary>
        protected void AddBase(string Nombre, Type Tipo, bool ConScroll = true)
        {
            AddBase(new BaseTabItem(Nombre, Tipo, ConScroll));
        }
        protected void AddBase(BaseTabItem BaseItem)
        {
            Items.Add(BaseItem);
            TabItem IT = new TabItem()
            {
                Header = BaseItem.Nombre,
                Width = TabWidth
            };
            TabControl1.Items.Add(IT);
        }
        /// <summary>
        /// Sorts by translated name and rebuilds both lists, discarding the existing TabItems and
        /// their content. Sorting can change which type sits at index 0, the index whose control
        /// ContenidoTab caches in mBusControl.
        /// </summary>
        protected void Ordena()
        {
            var items = Items.OrderBy(o => o.Nombre).ToList();
            TabControl1.Items.Clear();
            Items.Clear();
            foreach (var item in items)
            {
                Items.Add(item);
                TabItem IT = new TabItem()
                {
                    Header = item.Nombre,
                    Width = TabWidth
                };
                TabControl1.Items.Add(IT);
            }
        }
        /// <summary>
        /// Control shown in the selected tab; replaced and disposed by ContenidoTab on each switch
        /// unless it is the cached mBusControl.
        /// </summary>
        public Base mBaseActual;

        public override void Dispose()
        {
            if (mBaseActual != null)
            {
                mBaseActual.Dispose();
                mBaseActual = null;
            }
            if (mBusControl != null)
            {
                mBusControl.Dispose();
                mBusControl = null;
            }
        }

        public string Titulo
        {
            get
            {
                return this.LabelTitulo.Text;
            }
            set
            {
                // Stores translated text, so the getter returns the translation, not the value
                // passed in.
                string T = Traduce(value);
                this.LabelTitulo.Text = T;
            }
        }

        /// <summary>
        /// True whenever the current content is not a BaseDetalle; otherwise the detail's own
        /// validation decides.
        /// </summary>
        public virtual bool EsTodoValido()
        {
            var v = mBaseActual as BaseDetalle;
            if (v == null) return true;
            return v.EsTodoValido();
        }

        /// <summary>
        /// Blocks leaving a detail that is invalid or still loading data, and a client listing with
        /// no record selected (IdSeleccionado empty). On a block, FuerzaTab is set to the last real
        /// tab so TabControl_SelectionChanged reselects it. Exceptions are swallowed, and then the
        /// switch goes ahead.
        /// </summary>
        private void Items_CurrentChanging(object sender, System.ComponentModel.CurrentChangingEventArgs e)
        {
            try
            {
                bool fuerza = false;
                BaseDetalle d = mBaseActual as BaseDetalle;
                if (d != null)
                {
                    fuerza = !d.EsTodoValido() || d.EnCargaDatos;
                }
                else
                if (mBaseActual is BaseListado)
                {
                    if (DbCore.IdSeleccionado == Guid.Empty && mBaseActual.ToString() == "Listado Clientes")
                        fuerza = true;
                }

                if (fuerza)
                {
                    EnFuerzaTab = false;
                    FuerzaTab = LastTabIndex;
                    e.Cancel = true;
                }
            }
            catch { }
        }

        private bool EnFuerzaTab = false;

        private bool isInvoked = false;

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (isInvoked)
                {
                    isInvoked = false;
                }
                else
                {
                    // Ignores selection events bubbled up from selectors inside the tab content,
                    // such as lists, whose source is not a TabControl.
                    if (EnFuerzaTab || !(e.Source is TabControl) || e.AddedItems.Count == 0) return;
                }
                TabControl tabControl;
                try
                {
                    TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                    this.MoveFocus(tRequest);
                }
                catch { }
                // Headers are refreshed on every accepted selection change, so counters reflect
                // the newly selected record.
                ActualizaNombreTabs();
                // Applies a pending forced return from Items_CurrentChanging and clears FuerzaTab
                // back to -1.
                if (FuerzaTab >= 0)
                {
                    TabControl1.SelectedIndex = FuerzaTab;
                    EnFuerzaTab = true;
                    FuerzaTab = -1;
                    e.Handled = true;
                    EnFuerzaTab = false;
                }
                tabControl = sender as TabControl;
                // Prevents rebuilding content when the index did not really change, for example
                // after a forced return to LastTabIndex.
                if (LastTabIndex == tabControl.SelectedIndex) return;
                // While TabInicial is positive, only that index is accepted, so the first content
                // built is the initial tab. For example, with TabInicial 2, selecting index 2
                // passes, TabInicial resets to 0 and later selections are handled normally.
                if (TabInicial > 0 && tabControl.SelectedIndex != TabInicial) return;
                TabInicial = 0;
                LastTabIndex = tabControl.SelectedIndex;
                ContenidoTab();
            }
            catch { }
        }
        /// <summary>
        /// Returns null when the type has no public parameterless constructor; ContenidoTab then
        /// leaves mBaseActual null, so privileges, the Botonera and CambioTab are skipped.
        /// </summary>
        private object GetNewObject(Type t)
        {
            object retObj = null;
            var ct = t.GetConstructor(Type.EmptyTypes);
            if (ct != null)
            {
                retObj = ct.Invoke(null);
            }
            return retObj;
        }
        private void ContenidoTab()
        {
            try
            {
                TabItem ti = TabControl1.Items.GetItemAt(TabControl1.SelectedIndex) as TabItem;
                if (mBaseActual != null)
                {
                    // Disposes the outgoing control unless it is the cached tab 0 control, which
                    // must survive for reuse.
                    if (mBusControl == null || mBusControl != mBaseActual)
                    {
                        mBaseActual.Dispose();
                        mBaseActual = null;
                    }
                }
                // Tab 0 is created once and reused when ConBusqueda is on; every other tab gets a
                // fresh instance on each visit.
                if (ConBusqueda &&
                    TabControl1.SelectedIndex == 0)
                {
                    if (mBusControl == null)
                    {
                        mBusControl = (Base)GetNewObject(Items[TabControl1.SelectedIndex].Tipo);
                    }
                    mBaseActual = mBusControl;
                }
                else
                {
                    mBaseActual = (Base)GetNewObject(Items[TabControl1.SelectedIndex].Tipo);
                }
                if (mBaseActual != null)
                {
                    // The untranslated name is passed on, so CambioTab overrides compare against
                    // names as registered, not as displayed.
                    mBaseActual.NombreTab = (Items[TabControl1.SelectedIndex].NombreOriginal);
                    mBaseActual.Botonera = Botonera1;
                    CambioTab(mBaseActual.NombreTab);
                }
                // Without scrolling the control fills the tab directly; otherwise it is wrapped
                // with a vertical scrollbar that appears only when needed.
                if (!Items[TabControl1.SelectedIndex].ConScroll)
                {
                    ti.Content = mBaseActual;
                }
                else
                {
                    ScrollViewer sv = new ScrollViewer()
                    {
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content = mBaseActual
                    };
                    ti.Content = sv;
                }
                PrivilegioVisualizacion(mBaseActual);
            }
            catch { }
        }
        /// <summary>
        /// Super users and controls that opt out are not checked, and neither is a detail opened
        /// for a new record (ConstanteNuevoId). A missing edit privilege makes details read-only,
        /// and listings too but only when they show the accept button. A missing view privilege
        /// hides the control, and after the delay the privilege-request button is triggered if the
        /// user holds "PrivilegiosRecibir".
        /// </summary>
        private void PrivilegioVisualizacion(Base mBase)
        {
            if (DbCore.EsSuper) return;
            if (mBase != null &&
                    !mBase.SinControlPrivilegios())
            {
                if (mBase is BaseDetalle &&
                    DbCore.IdSeleccionado == DbCore.ConstanteNuevoId)
                {
                    return;
                }
                if (!mBase.SinControlPrivilegiosEditar())
                {
                    if (mBase is BaseDetalle)
                        mBase.SoloLectura = !GetPrivilegio(mBase.GetCode(), TiposPrivilegio.Editar);
                    if (mBase is BaseListado &&
                        ((BaseListado)mBase).conBtnAceptar)
                        mBase.SoloLectura = !GetPrivilegio(mBase.GetCode(), TiposPrivilegio.Editar);
                }
                if (!mBase.SinControlPrivilegiosVisualizar() &&
                    !GetPrivilegio(mBase.GetCode(), TiposPrivilegio.Visualizar))
                {
                    mBase.NoVisible = true;
                    Base.LanzaEnOtroHilo(500, (b, c) =>
                    {
                        if (GetPrivilegio("PrivilegiosRecibir", TiposPrivilegio.Visualizar))
                        {
                            if (mBase is BaseDetalle)
                                ((BaseDetalle)mBase).BtnPrivilegioVisualizar_Click(this, null);
                            if (mBase is BaseListado)
                                ((BaseListado)mBase).BtnPrivilegioVisualizar_Click(this, null);
                        }
                    });
                }
            }
        }

        public int SelectedIndex { get { return TabControl1.SelectedIndex; } }

        /// <summary>
        /// Hook called after the new content is created and given the Botonera, but before it is
        /// placed in the tab and before privileges are applied.
        /// </summary>
        protected virtual void CambioTab(string NombreTab)
        {
        }

        private void Tile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MainWindow.Current.BackNavegacion(false);
        }
        public int TabInicial = 0;

        /// <summary>
        /// Selecting TabInicial here raises SelectionChanged, which builds the first content
        /// because LastTabIndex starts at -1.
        /// </summary>
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            TabControl1.SelectedIndex = TabInicial;
        }

        /// <summary>
        /// -1 means no forced return is pending; LastTabIndex starts at -1 so the first real
        /// selection always builds content.
        /// </summary>
        int FuerzaTab = -1;
        int LastTabIndex = -1;

        /// <summary>
        /// Case-insensitive match on the untranslated name; returns -1 when no tab has that name.
        /// </summary>
        protected int GetnTab(string nombreTab)
        {
            return Items.FindIndex(item => item.NombreOriginal.Equals(nombreTab, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The selection is queued on the Dispatcher with isInvoked set, so the switch runs even
        /// when the call does not come from a tab click. An unknown name navigates back instead,
        /// except when nothing is selected, because -1 then equals SelectedIndex and the method
        /// returns early.
        /// </summary>
        public void CambiarTab(string nombreTab)
        {
            int index_tab = Items.FindIndex(item => item.NombreOriginal.Equals(nombreTab, StringComparison.OrdinalIgnoreCase));
            if (this.TabControl1.SelectedIndex == index_tab) return;
            if (index_tab >= 0 && index_tab < TabControl1.Items.Count)
            {
                Dispatcher?.BeginInvoke(new Action(() =>
                {
                    isInvoked = true;
                    this.TabControl1.SelectedIndex = index_tab;
                }));
                return;
            }
            MainWindow.Current.BackNavegacion(false);
        }
    }
}
