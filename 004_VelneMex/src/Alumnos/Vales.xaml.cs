/*
 * Screen for one client record that shows the vouchers the client has bought, the lines of each
 * voucher and the vouchers on offer per tariff, and lets the user buy and print them. OnLoaded
 * builds the two toolbars from the section's print flag, sets which editors the user's privileges
 * unlock, and later checks that the client still exists and has a tariff before staying on this
 * tab. CargaDatos fills the bought-vouchers grid into dsBase; selecting a row there loads its
 * lines. Picking a tariff loads the catalog, picking a catalog row fills price and units, and
 * GButton_Click records the purchase, optionally prints it through ImpVales, then moves to the
 * economic sheet.
 */
using TorleLio;
using VelneMex.Controles;
using VelneMex.Impresion;
using MahApps.Metro.IconPacks;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Alumnos
{
  /// <summary>
  /// Lógica de interacción para Vales.xaml
  /// </summary>
  public partial class Vales : BaseDetalle
  {
    public Vales()
    {
      InitializeComponent();
      conBtnImprimirCartas = true;
      Tabla = "Clientes";
    }

    /// <summary>
    /// Cuando se está a punto de cargar los datos en pantalla
    /// </summary>
    protected override async Task OnLoaded()
    {
      await base.OnLoaded();

      // The section's SecImpVal value decides whether the print buttons, the legend, BtnAdImp and
      // the print date and user columns are shown at all.
      var conImprimir = (bool)await (Task<object>)DbCore.GetCampo("Secciones", "SecImpVal", DbCore.SecIdSeleccionada);

      BotoneraAdquiridas.AddBoton("Vales Adquiridos");
      if (conImprimir)
      {
        BotoneraAdquiridas.AddBoton("Imprimir", PackIconMaterialKind.Printer, ImpVale_click, false, false, false);
        BotoneraAdquiridas.AddBoton("     ");
        BotoneraAdquiridas.AddBoton("Leyenda:");
        // Legend entries get no click handler; they only pair each icon with the print state it
        // stands for.
        BotoneraAdquiridas.AddBoton("No Impreso", PackIconMaterialKind.None, null, false, false, true);
        BotoneraAdquiridas.AddBoton("Impreso", PackIconMaterialKind.Printer, null, false, false, true);
        BotoneraAdquiridas.AddBoton("Re-Impreso", PackIconMaterialKind.Alert, null, false, false, true);
      }

      BotoneraValesLineas.AddBoton("Detalles de vales");
      if (conImprimir)
      {
        BotoneraValesLineas.AddBoton("Imprimir solo este vale", PackIconMaterialKind.Printer, ImpUnVale_Click, false, false, false);
        BotoneraValesLineas.AddBoton("     ");
        BotoneraValesLineas.AddBoton("Leyenda:");
        BotoneraValesLineas.AddBoton("No Impreso", PackIconMaterialKind.None, null, false, false, true);
        BotoneraValesLineas.AddBoton("Impreso", PackIconMaterialKind.Printer, null, false, false, true);
        BotoneraValesLineas.AddBoton("Re-Impreso", PackIconMaterialKind.Alert, null, false, false, true);
      }

      // Only users with these privileges may change the tariff or type their own unit price.
      ComboTarifa.IsEnabled = GetPrivilegio("ClasesClienteTarifaLibre", TiposPrivilegio.Alta);
      TextBoxImporte.IsEnabled = GetPrivilegio("ClasesClientePrecioLibre", TiposPrivilegio.Alta);
      BtnAdImp.Visibility = Fun.BoolToVisibility(conImprimir);
      ColFecImp.Visibility = Fun.BoolToVisibility(conImprimir);
      ColUsuImp.Visibility = Fun.BoolToVisibility(conImprimir);

      // The deferred check sends the user to "Listado" when no client is selected or its row is
      // gone, and to "Tarifas" with Cancelado set when the client has no tariff; otherwise the tab
      // stays.
      Base.LanzaEnOtroHilo(300, async (a, b) =>
      {
        if (DbCore != null)
        {
          _ = DbCore.IdSeleccionado;
          if (DbCore.IdSeleccionado != Guid.Empty)
          {
            var dt = await DbCore.getTable("Clientes", DbCore.IdSeleccionado);
            if (dt.Rows.Count == 0)
            {
              FindParentBaseTab()?.CambiarTab("Listado");
              return;
            }

            if (dt.Rows[0]["CliTarId"] == DBNull.Value)
            {
              // No tiene tarifa, enviamos a la pestaña de tarifas.
              Cancelado = true;
              var parent = FindParentBaseTab();
              parent?.CambiarTab("Tarifas");
            }

            return;
          }
        }

        FindParentBaseTab()?.CambiarTab("Listado");
      });
    }

    private async void ImpVale_click(object sender, EventArgs e)
    {
      // Column 0 holds the voucher id; an empty line list makes ImpVales take the whole voucher.
      var dr = DataGridAdquiridas.SelectedItem as DataRowView;
      if (dr != null)
        await ImpVales((Guid)dr[0], string.Empty);
      else
        Base.Alertas.Toast("Por favor seleccione un vale.", ToastTipos.Info, true);
    }

    private async void ImpUnVale_Click(object sender, RoutedEventArgs e)
    {
      // With no voucher selected above, the id stays Guid.Empty and only the chosen line ids
      // narrow the query.
      var valId = Guid.Empty;
      var dr = DataGridAdquiridas.SelectedItem as DataRowView;
      if (dr != null)
        valId = (Guid)dr[0];

      if (DataGridValesLineas.SelectedItem != null)
      {
        // Builds a comma-separated list of SQL literals from the selected line ids, skipping null
        // ids, so two rows give "x, y"; if every id is null the list stays empty.
        var vLiIds = string.Empty;
        foreach (DataRowView dra in DataGridValesLineas.SelectedItems)
          if (dra[0] != DBNull.Value)
            Fun.Concatena(ref vLiIds, Fun.ToSql(dra[0]), ", ");

        await ImpVales(valId, vLiIds);
      }
      else
      {
        Alertas.Toast("Por favor seleccione una o varias clases.", ToastTipos.Info, true);
      }
    }

    private async Task ImpVales(Guid ValId, string VLiIds)
    {
      var dt = await DbCore.GetClienteClasesAdquiridas(Guid.Empty, ValId, VLiIds);

      // If any returned line is already printed (VImp true), the ClasesClienteReImp privilege must
      // be granted first; in both branches lines are recorded as printed and the grid reloaded
      // only when the preview reports success.
      if (dt.Select("VImp=true").Length != 0)
      {
        if (PedirPrivilegio("ClasesClienteReImp", TiposPrivilegio.Alta))
        {
          if (PreImpresion.Abre("Vales", "Tira", dt))
          {
            await DbCore.SetClienteClasesAdquiridasImpresion(dt);
            CargaDatos();
          }
        }
      }
      else
      {
        if (PreImpresion.Abre("Vales", "Tira", dt))
        {
          await DbCore.SetClienteClasesAdquiridasImpresion(dt);
          CargaDatos();
        }
      }
    }

    protected async override Task CargaDatos()
    {
      var rowIndex = -1;
      // dsBase is rebuilt on every load, dropping any lines table added by the selection handler.
      dsBase = new DataSet();
      CargaCombos();

      var dt = await DbCore.GetClienteClasesAdquiridas(DbCore.IdSeleccionado);
      FunImage.ColImagenesBoolean(dt, "VImReImp", "Alerta", "Imp");
      DataGridAdquiridas.DataContext = dt.DefaultView;
      dsBase.Tables.Add(dt);

      // When an auxiliary id is set, the row whose MovId matches is selected; with no match or no
      // id, rowIndex stays -1 for DataGridIr.
      if (!DbCore.IdSeleccionado_aux.Equals(Guid.Empty))
      {
        var rows = dt.Select($"MovId='{DbCore.IdSeleccionado_aux}'");
        if (rows.Count() > 0)
          rowIndex = dt.Rows.IndexOf(rows[0]);
      }

      DataGridIr(DataGridAdquiridas, rowIndex);
    }

    private async void DataGridAdquiridas_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      var selItem = DataGridAdquiridas.SelectedItem;
      if (selItem is DataRowView dr)
      {
        // Loads the lines of the selected voucher, keyed by the voucher id in column 0.
        var dt = await DbCore.ValesDetalles(0, (Guid)dr[0], Guid.Empty, Guid.Empty, DBNull.Value, 0, DateTime.MinValue, DateTime.MaxValue, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, true, true, true);
        dt.Columns.Add("_VLiActivo", typeof(bool));

        var unidades = (int)dr["CarUnidades"];
        var i = 0;
        foreach (DataRow dataRow in dt.Rows)
        {
          i++;
          dataRow["_VLiActivo"] = unidades >= i;
        }

        FunImage.ColImagenesBoolean(dt, "VImReImp", "Alerta", "Imp");
        DataGridValesLineas.DataContext = dt.DefaultView;
        // Removing a same-named table first keeps dsBase from holding two tables with one name,
        // which DataSet rejects.
        if (dsBase.Tables.Contains(dt.TableName))
          dsBase.Tables.Remove(dt.TableName);
        dsBase.Tables.Add(dt);
      }
    }

    protected override void ContentRendered()
    {
      // Only without an auxiliary id; otherwise CargaDatos has already positioned the grid on the
      // matching row.
      if (DbCore.IdSeleccionado_aux.Equals(Guid.Empty))
        DataGridIr(DataGridAdquiridas, -1);

      DataGridIr(DataGridVales, 0);
    }

    protected override bool GrabaDatos() => true;

    protected async override Task CargaCombos()
    {
      // A null combo source is taken to mean the client no longer exists; on success the callback
      // selects the first entry.
      var t = DbCore.getComboTarifas(true, false, DbCore.IdSeleccionado);
      if (t != null)
        ComboUtils.CargaComboAsync(ComboTarifa, t, (a, b) => { ComboTarifa.SelectedIndex = 0; }, true);
      else
      {
        Cancelado = true;
        BaseTab.NecesitaActualizacionBusqueda = true; // Para que se actualice el listado cuando vuelva
        Alertas.Toast("El alumno ya no existe.", ToastTipos.Warning, true);
        FindParentBaseTab()?.CambiarTab("Listado");
      }
    }

    #region Listeners
    private async void ComboTarifa_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (ComboTarifa.SelectedIndex < 0)
        return;

      // Entry 0 loads the vouchers tied to the client itself; any other entry loads the vouchers
      // of the chosen tariff id.
      var dt = ComboTarifa.SelectedIndex == 0 ? await DbCore.GetClienteVales(DbCore.IdSeleccionado) : await DbCore.GetClienteVales(Guid.Empty, (Guid)ComboTarifa.SelectedValue);
      DataGridVales.DataContext = dt.DefaultView;
      if (dt.Rows.Count > 0)
        DataGridIr(DataGridVales);

    }

    protected override async void Imprimir_Click(object sender, RoutedEventArgs e)
    {
      var dt = await DbCore.GetAlumnosCargosPagos(DbCore.IdSeleccionado);
      // The CargosPagos table is added only for the base print and removed afterwards, with any
      // earlier copy removed first to avoid a duplicate name.
      dt.TableName = @"CargosPagos";
      if (dsBase.Tables.Contains(@"CargosPagos"))
        dsBase.Tables.Remove(@"CargosPagos");
      dsBase.Tables.Add(dt);
      base.Imprimir_Click(sender, e);
      if (dsBase.Tables.Contains(@"CargosPagos"))
        dsBase.Tables.Remove(@"CargosPagos");
    }

    private async void GButton_Click(object sender, RoutedEventArgs e)
    {
      var dr = DataGridVales.SelectedItem as DataRowView;
      if (dr != null)
      {
        var btn = (GButton)sender;
        // A button with a Tag both buys and prints; one without only buys.
        var imprimir = btn.Tag != null;
        var unidades = Fun.ToInt(TextBoxUnidades.Value);
        var importe = Fun.ToDecimal(TextBoxImporte.Text);
        if (unidades == 0) return;

        var unidadesP = (int)dr["Unidades"];
        // Units must be a whole multiple of the catalog row's pack size: with a pack of 10, 30
        // passes and 25 is rejected.
        if (unidades % unidadesP != 0)
        {
          Alertas.Toast("Número de vales incorrecto", ToastTipos.Info, true);
          return;
        }

        try
        {
          // Printing runs only when the purchase returns a real voucher id, and then the
          // notification also lists ValesImpresion.
          var valId = DbCore.SetClientesVales(DbCore.IdSeleccionado, (Guid)dr["ConId"], dr["Nombre"].ToString(), (Guid)ComboTarifa.SelectedValue, unidades, importe, DbCore.SecSaldAut);
          if (imprimir && valId != Guid.Empty)
          {
            await ImpVales(valId, string.Empty);
            NotificarDatosGuardados(unidades, "Cargos", "Pagos", "Movimientos", "Clases", "Vales", "ValesLineas", "ValesImpresion");
          }
          else
            NotificarDatosGuardados(unidades, "Cargos", "Pagos", "Movimientos", "Clases", "Vales", "ValesLineas");

        }
        catch (Exception ex) { App.ShowException(ex); }

        // Reached even after an exception, so the user always lands on the economic sheet with
        // AutoPagoUltimo set.
        FichaEconomica.AutoPagoUltimo = true;
        FindParentBaseTab()?.CambiarTab("Ficha económica");
      }
    }

    private void DataGridVales_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // If a row is deselected with nothing new chosen, the removed row is selected again so the
      // catalog grid keeps a selection.
      if (sender is DataGrid dataGrid && e.AddedItems.Count == 0 && e.RemovedItems.Count > 0)
        dataGrid.SelectedItem = e.RemovedItems[0];

      if (e.AddedItems != null && e.AddedItems.Count > 0)
      {
        var dr = e.AddedItems[0] as DataRowView;
        if (dr != null)
        {
          // Copies the catalog price and pack units into the editors, then recomputes the total by
          // hand.
          TextBoxImporte.Text = dr["Importe"].ToString();
          TextBoxUnidades.Value = (int)dr["Unidades"];
          TextBoxUnidades_ValueChanged(null, null);
        }
      }
    }

    private void TextBoxUnidades_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
    {
      // Guards against the handler running before TextBoxTotal exists; the total is units times
      // price, so 3 units at 12.50 give 37.50.
      if (TextBoxTotal != null)
      {
        if (TextBoxUnidades.Value.HasValue)
          TextBoxTotal.Text = ((decimal)TextBoxUnidades.Value.Value * Fun.ToDecimal(TextBoxImporte.Text)).ToString();
      }
    }

    /// <summary>
    /// A price edit recomputes the total the same way a unit change does.
    /// </summary>
    private void TextBoxImporte_TextChanged(object sender, TextChangedEventArgs e) => TextBoxUnidades_ValueChanged(null, null);

    #endregion
  }
}
