/*
 * Shows a history of privilege requests, filtered by a date range, a result and two user columns.
 * OnLoaded rebuilds the "Resultado" filter column, binds the filter row and starts filling the
 * three combos. It then hands the reference date and the first search to a delegate run through
 * Base.LanzaEnOtroHilo. Each search validates the date range, queries with the filter row's values
 * and fills DataGrid1.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Historiales
{
	/// <summary>
	/// Lógica de interacción para HisPeticionPrivilegios.xaml
	/// </summary>
	public partial class HisPeticionPrivilegios : BaseListado
	{
		public HisPeticionPrivilegios()
		{
			InitializeComponent();
			Tabla = "PeticionPrivilegios";
			ConBtnSoloFiltro();
		}
		protected async override Task OnLoaded()
		{
			await base.OnLoaded();
			// Stays false while the filter is being set up; the deferred delegate below sets it
			// back to true and then calls Buscar_Click itself.
			ConAutoBusqueda = false;

			// No puede usar ColumnCopy porque el valor por defecto es bool
			Filtro.dtFiltro.Columns.Remove("Resultado");
			// A column added by name only gets the DataTable default type, string, so it no longer
			// holds a bool; the existing filter row reads DBNull here until a result is chosen.
			Filtro.dtFiltro.Columns.Add("Resultado");

			// Binding happens after the column is rebuilt, so the bindings pick up the new
			// "Resultado" column.
			Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

			ComboUtils.CargaComboAsync(ComboResultado, DbCore.getComboResultadoPeticionPrivilegios(), null, true, null, true);
			ComboUtils.CargaComboAsync(ComboUsuario, DbCore.getComboUsuariosAsync(true, false, false, true, false), null, true, null, true);
			ComboUtils.CargaComboAsync(ComboDesUsuario, DbCore.getComboUsuariosAsync(true, false, false, true, false), null, true, null, true);

			Base.LanzaEnOtroHilo(delegate (object b, EventArgs c)
			{
				GDesdeHasta1.FechaReferencia = Ahora.Today;

				ConAutoBusqueda = true;
				Buscar_Click(null, null);
			});
		}
		protected async override void Buscar_Click(object sender, RoutedEventArgs e)
		{
			// Returns without querying when the filter is not ready yet, for example if the search
			// fires before OnLoaded finishes.
			if (Filtro == null || Filtro.dtFiltro == null)
			{
				EndWait(DataGrid1);
				return;
			}

			DataRow dr = Filtro.drFiltro;
			Wait(DataGrid1);

			FiltroTexto = Filtro.FiltroTexto;
			if (GDesdeHasta1.Validate() == false)
			{
				EndWait(DataGrid1);
				return;
			}

			// Desde and Hasta are cast straight to DateTime, so they must be set once Validate
			// passes; result and both user ids go through as raw objects, possibly DBNull.
			DataTable dt = await DbCore.HisPeticionPrivilegios((DateTime)dr["Desde"], (DateTime)dr["Hasta"], dr["Resultado"], dr["UsuId"], dr["DesUsuId"]);
			AsignarDataGrid(DataGrid1, dt);
			DataGridIr(DataGrid1);
		}
	}
}
