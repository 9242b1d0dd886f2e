/*
 * Shows a filter panel over an embedded CefSharp browser (GBrowser) that loads a statistics page
 * whose query string is built from the filter row. The constructor creates the browser only if
 * CefSharp is already initialized. OnLoaded hooks the browser's loading-state event, retypes the
 * filter columns and fills the combos. Once the province combo has loaded, Inicia sets default
 * values and runs the first search. Each search shows PanelCalculando, and the loading-state
 * handler hides it again when the page finishes loading; TextBoxAE drives an in-page text search.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CefSharp;
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;

namespace VelneMex.DGT
{
    /// <summary>
    /// Lógica de interacción para Ranking.xaml
    /// </summary>
    public partial class Ranking
    {
        /// <summary>
        /// Assigned only in the constructor, so it stays null for this page's whole lifetime if
        /// CefSharp was not ready then; Buscar_Click and TextBoxAE_TextChanged check for that.
        /// </summary>
        private readonly GBrowser mBrowser;

        public Ranking()
        {
            this.InitializeComponent();
            Tabla = "DGT";
            conBtnBuscar = false;
            conBtnDefecto = false;
            conBtnImprimir = false;
            // The flag is read right after the call; if initialization has not finished yet, the
            // page shows a warning and never gets a browser.
            MainWindow.InicializaCefSharp();
            if (MainWindow.CefSharpInicializado)
            {
                mBrowser = new GBrowser();
                // Row 1 of PanelMain's grid, below the filter controls.
                mBrowser.SetValue(Grid.RowProperty, 1);
                PanelMain.Children.Add(mBrowser);
                mBrowser.Margin = new Thickness(5);
                ConBtnSoloFiltro();
            } else
            {
                Alertas.Aviso("Por favor espere a que finalice el sincronizado de documentos para visualizar correctamente.");
            }
        }

        private void WebBrowser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            // Only the end of a load matters: this hides the overlay that Buscar_Click shows
            // before each URL load.
            if (!e.IsLoading)
            {
                LanzaEnOtroHilo(delegate { PanelCalculando.Visibility = Visibility.Collapsed; });
            }
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            try
            {
                if (MainWindow.CefSharpInicializado)
                {
                    mBrowser.WebBrowser.LoadingStateChanged += WebBrowser_LoadingStateChanged;
                }
                else
                {
                    Alertas.Aviso("Por favor espere a que finalice el sincronizado de documentos para visualizar correctamente.");
                    LanzaEnOtroHilo(delegate { PanelCalculando.Visibility = Visibility.Collapsed; });
                    return;
                }
            }
            catch
            {
                LanzaEnOtroHilo(delegate { PanelCalculando.Visibility = Visibility.Collapsed; });
                Alertas.Aviso("El sincronizado de la carpeta C:\\ProgramData\\VelneMex\\bin no ha terminado o es incorrecta. \n\n Si persiste borre la carpeta bin y pulse sincronizar para forzar las descarga.");
                return;
            }
            ConAutoBusqueda = false;
            // Each Remove/Add pair swaps a filter column for one of the stated type, so the combo
            // values bind as int, string or DateTime. Any value already held in that column is
            // lost.
            Filtro.dtFiltro.Columns.Remove("Ranking");
            Filtro.dtFiltro.Columns.Add("Ranking", typeof(int));

            Filtro.dtFiltro.Columns.Remove("Prueba");
            Filtro.dtFiltro.Columns.Add("Prueba", typeof(int));

            Filtro.dtFiltro.Columns.Remove("Provincia");
            Filtro.dtFiltro.Columns.Add("Provincia", typeof(string));

            Filtro.dtFiltro.Columns.Remove("Permiso");
            Filtro.dtFiltro.Columns.Add("Permiso", typeof(string));

            Filtro.dtFiltro.Columns.Remove("Desde");
            Filtro.dtFiltro.Columns.Add("Desde", typeof(DateTime));

            Filtro.dtFiltro.Columns.Remove("Hasta");
            Filtro.dtFiltro.Columns.Add("Hasta", typeof(DateTime));

            // Rebinds to the first filter row after the schema change so the bindings pick up the
            // new columns.
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];
            // Prueba 2 is "Teórico común" in ComboPrueba, which also keeps ComboPermiso hidden
            // through ComboPrueba_SelectionChanged.
            Filtro.drFiltro["Prueba"] = 2;
            Filtro.drFiltro["Provincia"] = DbCore.Cache.drSeccion["ProMatricula"];

            // Each combo entry is a caption plus an int value. The Prueba values do not follow
            // display order: Circulación is 1 but is listed last.
            DataTable dt = ComboUtils.DtVacio("Porcentaje aptos", 0);
            dt.Rows.Add("Nº de convocados", 1);
            ComboUtils.CargaCombo(ComboRanking, dt);

            dt = ComboUtils.DtVacio("Teórico común", 2);
            dt.Rows.Add("Específico", 3);
            dt.Rows.Add("Maniobra", 4);
            dt.Rows.Add("Circulación", 1);
            ComboUtils.CargaCombo(ComboPrueba, dt);

            ComboUtils.CargaComboAsync(ComboPermiso, DbCore.getComboDGTPermisos());
            // Inicia runs only from this callback, so the first search waits for the province
            // list; the permit combo load is not waited for.
            ComboUtils.CargaComboAsync(ComboProvincia, DbCore.getComboDGTProvincias(), delegate {
                Inicia();
            });
        }

        protected override void CargarBotones()
        {
        }

        private void Inicia()
        {
            // Selects the first ranking (0, "Porcentaje aptos") and a one-month range ending
            // today, then turns auto-search on and searches.
            LanzaEnOtroHilo(100, delegate {
                ComboRanking.SelectedIndex = 0;
                GDesdeHasta1.Desde = Ahora.Today.AddMonths(-1);
                GDesdeHasta1.Hasta = Ahora.Today;
                ConAutoBusqueda = true;
                Buscar_Click(null, null);
            });
        }

        public override void CambioTema(bool Claro)
        {
            // A theme change reloads the page so that it is rendered again.
            Buscar_Click(null, null);
        }

        protected override void Buscar_Click(object sender, RoutedEventArgs e)
        {
            if (mBrowser == null || Filtro == null || Filtro.drFiltro == null)
            {
                return;
            }
            if (!GDesdeHasta1.Validate(false))
            {
                return;
            }
            // A load happens only when both dates hold DateTime values, not DBNull.
            if (Filtro.drFiltro["Desde"] is DateTime desde && Filtro.drFiltro["Hasta"] is DateTime hasta)
            {
                PanelCalculando.Visibility = Visibility.Visible;
                // DBNull values for Permiso or Provincia format as empty strings. Dates are
                // written as day, month and four-digit year with no separators.
                mBrowser.CargarUrl(ConfigLocal.AdminUrl + string.Format(@"/Estadistica/dgt.aspx?Ranking={0}&Prueba={1}&Permiso={2}&Provincia={3}&Desde={4}&Hasta={5}", Filtro.drFiltro["Ranking"], Filtro.drFiltro["Prueba"], Filtro.drFiltro["Permiso"], Filtro.drFiltro["Provincia"], desde.ToString("ddMMyyyy"), hasta.ToString("ddMMyyyy")));
                base.Buscar_Click(sender, e);
            }
        }

        private void ComboPrueba_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The permit combo is shown for every test except 2 ("Teórico común").
            ComboPermiso.Visibility = (int)Filtro.drFiltro["Prueba"] != 2 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TextBoxAE_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (mBrowser == null)
            {
                return;
            }
            if (TextBoxAE.Text == string.Empty)
            {
                // Clearing the text ends the in-page search.
                mBrowser.WebBrowser.StopFinding(false);
            }
            else
            {
                // Searches forward and ignores case. The final false makes every text change start
                // a new search instead of moving to the next match.
                mBrowser.WebBrowser.Find(0, TextBoxAE.Text, true, false, false);
            }
        }
    }
}
