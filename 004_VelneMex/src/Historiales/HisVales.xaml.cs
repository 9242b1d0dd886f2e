/*
 * Lists vouchers ("vales") with their details. Filters cover emission or printing moment, date
 * range, section, user, client type, permit, concept, tariff, voucher number and three print-state
 * flags, plus the public ValId, VLiId and CliId. The combos cascade: choosing a type loads permits
 * and concepts, and choosing a type and a permit loads tariffs. Buscar_Click joins every filter
 * value into one string and skips the query when it matches the previous one. A search triggered
 * again with unchanged filters therefore does not reload. Results get an icon column before they
 * are bound to DataGrid1.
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
	/// Lógica de interacción para HisVales.xaml
	/// </summary>
	public partial class HisVales : BaseListado
	{
		/// <summary>
		/// These three ids go into both the repeat-check key and the query; Guid.Empty is their
		/// default when unset.
		/// </summary>
		public Guid ValId = Guid.Empty;
		public Guid VLiId = Guid.Empty;
		public Guid CliId = Guid.Empty;
		/// <summary>
		/// Key of the last search that got past the repeat check; it starts empty, so the first
		/// search always runs.
		/// </summary>
		private string LastBuscar_Click = string.Empty;

		public HisVales()
		{
			InitializeComponent();
			Tabla = "Historico";
			ConBtnSoloFiltro();
			ComboTipo.SelectionChanged += ComboTipo_SelectionChanged;
			ComboPermiso.SelectionChanged += ComboPermiso_SelectionChanged;
			IrAlumnosTabNombre = "Vales";
		}

		public override void Dispose()
		{
			base.Dispose();
		}
		protected async override Task OnLoaded()
		{
			await base.OnLoaded();
			ConAutoBusqueda = false;

			// All three print states start checked so the first search returns every state; with
			// all three cleared, the search blanks the grid instead of querying.
			Filtro.drFiltro["NoImp"] = true;
			Filtro.drFiltro["Imp"] = true;
			Filtro.drFiltro["ReImp"] = true;

			Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];
			ComboUtils.CargaComboAsync(ComboUsuario, DbCore.getComboUsuariosAsync(true, false, false, true, false), null, true, null, true);
			ComboUtils.CargaComboAsync(ComboTipo, DbCore.getComboClienteTiposPTi(true), null, true, null, true);
			ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, true, true), null, true, null, true);

			// Index 0 (emission) or 1 (printing) is passed as is to ValesDetalles and into the
			// repeat-check key.
			ComboFiltro.Items.Clear();
			ComboFiltro.Items.Add(Traductor.Traduce("Momento de la emisión"));
			ComboFiltro.Items.Add(Traductor.Traduce("Momento de la impresión"));
			ComboFiltro.SelectedIndex = 0;
			// Wired only after the items and SelectedIndex are set, so selecting index 0 here does
			// not fire a search.
			ComboFiltro.SelectionChanged += ComboFiltro_SelectionChanged;

			// The first search is deferred with a delay of 100, after the default range of last
			// month up to today is set.
			Base.LanzaEnOtroHilo(100, delegate (object b, EventArgs c)
			{
				GDesdeHasta1.Desde = Ahora.Today.AddMonths(-1);
				GDesdeHasta1.Hasta = Ahora.Today;
				ConAutoBusqueda = true;
				Buscar_Click(null, null);
			});
		}
		private void ComboTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			DataRowView dr = ComboTipo.SelectedItem as DataRowView;
			if (dr != null && ComboTipo.SelectedValue != null)
			{
                // Read from the selected row; the cast requires TipPTiCode to be a non-null int.
                int tipPTiCode = (int)dr["TipPTiCode"];
                ComboUtils.CargaComboAsync(ComboPermiso, DbCore.getComboPermisos(true, false, (Guid)ComboTipo.SelectedValue, null), null, true, null, true);
                ComboUtils.CargaComboAsync(ComboConcepto, DbCore.getComboConceptos(true, false, tipPTiCode, "1, 2, 3", false), null, true, null, true);
            }
			else
			{
				// Clearing the type clears its dependent permit and concept lists, so no stale
				// choices remain.
				ComboPermiso.ItemsSource = null;
				ComboConcepto.ItemsSource = null;
			}
		}
		private void ComboPermiso_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Tariffs depend on both the permit and the type; if either is missing, the tariff
			// list is cleared.
			if (ComboTipo.SelectedItem != null && ComboPermiso.SelectedItem != null
				&& ComboTipo.SelectedValue != null && ComboPermiso.SelectedValue != null)
				ComboUtils.CargaComboAsync(ComboTarifa, DbCore.getComboTarifas(true, false, (Guid)ComboPermiso.SelectedValue, (Guid)ComboTipo.SelectedValue, false, true), null, true, null, true);
			else
				ComboTarifa.ItemsSource = null;
		}
		protected async override void Buscar_Click(object sender, RoutedEventArgs  e)
		{
			if (Filtro.drFiltro == null)
			{
				EndWait(DataGrid1);
				return;
			}
			DataRow dr = Filtro.drFiltro;

			// nVale feeds both the repeat-check key and the query. Changing any one value, such as
			// ComboFiltro from 0 to 1, changes the key and lets the query run again.
			int nVale = (Fun.ToInt(dr["NVale"], 0));
			//temporal      0           1           2           3           4     5         6         7          8          9         10         11       12          13           14          15
			string filtro = ComboFiltro.SelectedIndex + ValId.ToString() + VLiId.ToString() + CliId.ToString() + dr["SecId"] + nVale + dr["Desde"] + dr["Hasta"] + dr["UsuId"] + dr["TipId"] + dr["PerId"] + dr["ConId"] + dr["TarId"] + dr["NoImp"] + dr["Imp"] + dr["ReImp"];
			//temporal       0          1          2          3           4      5          6          7         8          9          10         11       12          13         14          15
			if (filtro == LastBuscar_Click)
			{
				// The key is stored before validation and before the print-flag check, so a repeat
				// of a filter that stopped at those steps also returns here.
				EndWait(DataGrid1);
				return;
			}
			else
				LastBuscar_Click = filtro;

			Wait(DataGrid1);

			FiltroTexto = Filtro.FiltroTexto;
			if (GDesdeHasta1.Validate() == false)
			{
				EndWait(DataGrid1);
				return;
			}
			DataGrid1.AplicaTipoCampos();

			// With no print state checked, the grid is emptied without querying.
			if ((bool)dr["NoImp"] == false && (bool)dr["Imp"] == false && (bool)dr["ReImp"] == false)
			{
				DataGrid1.DataContext = null;
				EndWait(DataGrid1);
				return;
			}

			DataTable dt = await DbCore.ValesDetalles(ComboFiltro.SelectedIndex, ValId, VLiId, CliId, dr["SecId"], nVale, (DateTime)dr["Desde"], (DateTime)dr["Hasta"], dr["UsuId"], dr["TipId"], dr["PerId"], dr["ConId"], dr["TarId"], (bool)dr["NoImp"], (bool)dr["Imp"], (bool)dr["ReImp"]);

			// Applied to the table before it is bound, so the grid receives the converted column.
			FunImage.ColImagenesBoolean(dt, "VImReImp", "Alerta", "Imp", "ImageFilePath", "/Assets/Iconos/{0}{1}_16.png");
			AsignarDataGrid(DataGrid1, dt);
		}
		private void ComboFiltro_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The key includes SelectedIndex, so changing this combo always passes the repeat
			// check.
			Buscar_Click(null, null);
		}
		private void DataGridSinSeleccion_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		}
	}
}
