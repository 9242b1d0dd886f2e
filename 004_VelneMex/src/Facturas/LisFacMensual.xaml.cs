/*
 * Yearly invoice summary list. Buscar_Click fetches a five-table DataSet for the chosen income and
 * expense series, the year and the income and expense switches, then binds each table to its grid.
 * Searching is manual unless the Fra_Autorefresco privilege is granted. With it, PostCarga turns
 * on automatic search and runs the first query, and later changes to a valid year run the query
 * again. Without it, a Refrescar button is added. Printing stays disabled until a search
 * completes.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;
using TorleLio;
using VelneMex.Controles;
using MahApps.Metro.Controls;
using MahApps.Metro.IconPacks;

namespace VelneMex.Facturas
{
	public partial class LisFacMensual : BaseListado
	{
		/// <summary>
		/// Set at the very start of OnLoaded, before base.OnLoaded runs, and then read by
		/// PostCarga, CargarBotones and the year handler.
		/// </summary>
		private bool AutoRefresco;

        protected override async Task OnLoaded()
        {
			AutoRefresco = GetPrivilegio("Fra_Autorefresco", TiposPrivilegio.Ver);
			await base.OnLoaded();
			// The first load sets filter defaults and loads the combos without querying; later
			// loads run the search directly.
			if (PrimerLoaded)
            {
				ConAutoBusqueda = false;

				Filtro.drFiltro["Ingresos"] = true;
				Filtro.drFiltro["Gastos"] = true;
				BtnImprimir.IsEnabled = false; // Desactivamos el boton imprimir

				// Activamos o desactivamos campos en función de los privilegios
				ComboSerieIngreso.IsEnabled = GetPrivilegio("TodoGrupos", TiposPrivilegio.Ver);
				ComboSerieGasto.IsEnabled = GetPrivilegio("TodoGrupos", TiposPrivilegio.Ver);


				// Datacontext
				Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];
				TextBoxAno.Value = Ahora.Today.Year;

				// Estamos en post carga
				SetPostCarga(2,100);

				// Combo y Grid
                ComboUtils.CargaComboAsync(ComboSerieIngreso, Base.DbCore.getComboFraSeries(true, true, false, -1), null, true, null, true);
				ComboUtils.CargaComboAsync(ComboSerieGasto, Base.DbCore.getComboFraSeries(false, true, false, -1), null, true, null, true);
			}
			else
			{
				Buscar_Click(null, null);
			}

		}

        protected override void PostCarga()
        {
			if(AutoRefresco)
            {
				ConAutoBusqueda = true;
				Buscar_Click(null, null);
			}
        }

        protected override void CargarBotones()
        {
			if(!AutoRefresco)
            {
				Botonera.AddBoton("Refrescar", PackIconModernKind.ActionReload, Buscar_Click);
            }
        }



        public override bool SinControlPrivilegios()
        {
			return true;
        }

        public LisFacMensual()
        {
            InitializeComponent();
            // Cargamos tabla
            Tabla = "facturación mensual";

            ConBtnSoloFiltro();
			
			// Desactivamos la busqueda automatica debido a lo pesado de la carga.
			ConAutoBusqueda = false;
			
			// Ocultamos el boton Buscar.
			conBtnBuscar = false;
			conBtnImprimir = true;
		}

		#region Eventos
		private DataSet ds;

		protected override async void Buscar_Click(object sender, RoutedEventArgs e)
		{
            // Ha dado error al detectar el click de un usuario dado de baja estando en la ventana
            // con lo que el control se encuentra en NULL
            if (Filtro == null || Filtro.dtFiltro == null || TextBoxAno.Value == null) return;

            Mouse.OverrideCursor = Cursors.Wait;
            Wait(DataGrid1, DataGridTrimestres, DataGridTotal,
                DataGridModelo147Cliente, DataGridModelo147Proveedor);


            var drFiltro = Filtro.drFiltro;

            // Filtro de texto
            FiltroTexto = Filtro.FiltroTexto;
            // The series ids are passed as raw row values, while the year is cast to int from the
            // spinner's double? value.
            ds =  await Base.DbCore.getResumenFacturas(drFiltro["FrSIdIng"],
                drFiltro["FrSIdGas"], (int)TextBoxAno.Value,
                (bool)drFiltro["Ingresos"], (bool)drFiltro["Gastos"]);

            // Tables are bound by position: 0 to the main grid, 1 to the quarters, 2 to the
            // totals, and 3 and 4 to the Modelo147 client and supplier grids.
            DataGrid1.DataContext = ds.Tables[0].DefaultView;
			DataGridTrimestres.DataContext = ds.Tables[1].DefaultView;
			DataGridTotal.DataContext = ds.Tables[2].DefaultView;
			DataGridModelo147Cliente.DataContext = ds.Tables[3].DefaultView;
			DataGridModelo147Proveedor.DataContext = ds.Tables[4].DefaultView;

            EndWait(DataGrid1, DataGridTrimestres, DataGridTotal,
                DataGridModelo147Cliente, DataGridModelo147Proveedor);
            Mouse.OverrideCursor = null;

            BtnImprimir.IsEnabled = true; // Activamos el boton imprimir

        }

        private void TextBoxAno_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
		{
			if (TextBoxAno != null)
			{
				var v = TextBoxAno.Value;
				// The value must print as exactly four characters, which rejects fractions such as
				// 2024.5, and must lie from 1950 up to, but not including, five years past the
				// current year; with current year Y, accepted years run from 1950 to Y+4.
				if (v.ToString().Length == 4 && v >= 1950 && v < Ahora.Today.Year + 5)
				{
					if (AutoRefresco && ConAutoBusqueda)
					{
						Buscar_Click(null, null);
					}
				}
			}
		}




		#endregion Eventos

	}
}
