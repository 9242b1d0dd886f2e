/*
 * Shows and edits the fee plan and option assigned to the selected client, and that client's fee
 * lines. OnLoaded reads the client row and sets TarId and TaOId; it may also rewrite the lines at
 * once, or clear them when no plan is set. CargaCombos then either locks both combos on the
 * current plan and binds its stored lines, or fills the plan combo so a new plan can be picked.
 * Picking a plan loads its options, and picking an option loads candidate lines into dsBase. On
 * save, PreGrabaDatos stores the plan and deletes old lines, the base save runs, and PosGrabaDatos
 * adds automatic charges, patches the search cache and notifies; the Cancelado flag links these
 * steps.
 */
using TorleLio;
using VelneMex.Controles;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MahApps.Metro.Controls.Dialogs;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelneMex.Alumnos
{
  /// <summary>
  /// Lógica de interacción para Tarifa.xaml
  /// </summary>
  public partial class Tarifa : BaseDetalle
  {
    /// <summary>
    /// Read once in the constructor and passed to both GetClienteTarifaLineas calls.
    /// </summary>
    readonly bool PrivCambiarTarifaAlumnos;
    /// <summary>
    /// Set when the client has no plan or when reassignment starts; it switches PreGrabaDatos and
    /// PosGrabaDatos to the assignment path and lifts the 'Alt' price lock in BtnPrecio_Click.
    /// </summary>
    bool NuevaAsignacion;
    /// <summary>
    /// Set only by BtnReAsignar_Click; it makes PreGrabaDatos pass true instead of false to
    /// DelClienteTarifaLineas.
    /// </summary>
    bool BorrarAsignacion;
    /// <summary>
    /// Client row loaded in OnLoaded; CargaCombos reads its plan id and option name to fill the
    /// locked combos.
    /// </summary>
    DataRow DrCli = null;
    /// <summary>
    /// Guid.Empty means no plan, which sends CargaCombos to the new-assignment branch.
    /// </summary>
    Guid TarId = Guid.Empty;
    /// <summary>
    /// With AutoApertura2, this steps the delayed drop-downs: the first option load opens the plan
    /// list if it has more than one item; after the next pick, the option list opens instead. After
    /// that, neither list opens by itself.
    /// </summary>
    bool AutoApertura = true;
    bool AutoApertura2 = false;
    Guid TaOId = Guid.Empty;
    /// <summary>
    /// Set by a price edit; PosGrabaDatos acts on it only when no new plan is being assigned.
    /// </summary>
    bool HayUpdateCargosFroClienteTarifaLineas = false;

    public Tarifa()
    {
      InitializeComponent();
      conBtnImprimirCartas = true;
      // The base works on Clientes; CargaDatos switches to ClienteTarifaLineas only while loading.
      Tabla = "Clientes";
      dsBaseCargaLibre = true;
      PanelCampos = null;
      PrivCambiarTarifaAlumnos = GetPrivilegio("CambiarTarifaAlumnos", TiposPrivilegio.GrabarO);
    }

    protected override async Task OnLoaded()
    {
      // Without a selection, or if the row has gone, the view reports no selection and returns
      // without base.OnLoaded.
      if (DbCore.IdSeleccionado == Guid.Empty)
      {
        SinSeleccion(false);
        return;
      }
      DataTable dt = await DbCore.getTable("Clientes", DbCore.IdSeleccionado);
      if (dt == null || dt.Rows.Count == 0)
      {
        SinSeleccion(false);
        return;
      }
      DrCli = dt.Rows[0];
      if (DrCli["CliTarId"] != DBNull.Value)
      {
        TarId = (Guid)DrCli["CliTarId"];
        // A missing option id is looked up from the stored option name.
        TaOId = (DrCli["CliTaOId"] != DBNull.Value) ? (Guid)DrCli["CliTaOId"] : DbCore.UpdateTaOIdByNombre(TarId, DrCli["CliTarifaOpcion"].ToString());
        if (TaOId != Guid.Empty)
        {
          // An update that is needed is applied at once and the tab names refreshed; otherwise
          // BtnActualizar shows only when IsUpdateTarifa reports an optional update.
          if (await DbCore.NeedUpdateTarifa(DbCore.IdSeleccionado, TarId, TaOId))
          {
            int n = await DbCore.UpdateClienteTarifaLineas(DbCore.IdSeleccionado, TarId, TaOId);
            var tabitem = FindParentBaseTab();
            if (tabitem != null)
            {
              tabitem.ActualizaNombreTabs();
            }
            NotificarDatosGuardados(n, new List<string>() { "ClienteTarifaLineas" }, true);
          }
          else
          {
            BtnActualizar.Visibility = await DbCore.IsUpdateTarifa(DbCore.IdSeleccionado, TarId, TaOId) ? Visibility.Visible : Visibility.Hidden;
          }
        }
      }
      else
      {
        // With no plan, stale lines are deleted; a change is reported only when the call returns
        // true.
        if (DbCore.DelClienteTarifaLineas(DbCore.IdSeleccionado, false))
        {
          NotificarDatosGuardados(1, new List<string>() { "ClienteTarifaLineas" }, true);
        }
        // Nothing is assigned yet, so reassigning, printing and cancelling are hidden.
        BtnReAsignar.Visibility = Visibility.Collapsed;
        conBtnImprimirCartas = false;
        conBtnImprimir = false;
        conBtnCancelar = false;
      }
      await base.OnLoaded();
    }

    protected override async Task CargaCombos()
    {
      if (TarId != Guid.Empty)
      {
        // Disabled but editable, so Text can show the stored names without the item lists being
        // loaded.
        ComboTarifaOpcion.IsEnabled = false;
        ComboTarifaOpcion.IsEditable = true;
        ComboTarifa.IsEnabled = false;
        ComboTarifa.IsEditable = true;
        ComboTarifaOpcion.Text = (DrCli != null && DrCli["CliTarifaOpcion"] != DBNull.Value) ? DrCli["CliTarifaOpcion"].ToString() : "[No existe]";
        ComboTarifa.Text = (DrCli != null && DrCli["CliTarId"] != DBNull.Value) ? DbCore.GetCampoNoAsync("Tarifas", "TarNombre", (Guid)DrCli["CliTarId"]).ToString() : "[No existe]";
        BtnContrato.Visibility = Visibility.Visible;
        BtnReAsignar.Visibility = Visibility.Visible;
        // Empty plan and option ids are passed here, while the option handler passes the selected
        // ones.
        DataTable dt = await DbCore.GetClienteTarifaLineas(DbCore.IdSeleccionado, Guid.Empty, Guid.Empty, PrivCambiarTarifaAlumnos);
        DataGrid1.DataContext = dt.DefaultView;
        // dsBase holds only this table, and any row change enables Cancel.
        dsBase = new DataSet();
        dsBase.Tables.Add(dt);
        dsBase.Tables[0].RowChanged += (b, c) =>
        {
          BtnCancelar.IsEnabled = true;
        };
        CalculaHash(false);
      }
      else
      {
        NuevaAsignacion = true;
        Task<DataTable> dt = DbCore.getComboTarifas(true, true, DbCore.IdSeleccionado, false);
        // When no combo source is returned, the client is treated as deleted and the view goes
        // back to the list.
        if (dt != null)
        {
          ComboUtils.CargaComboAsync(ComboTarifa, dt, null, true, null, true);
        }
        else
        {
          // Si no existe el alumno salimos.
          Cancelado = true;
          BaseTab.NecesitaActualizacionBusqueda = true;
          Alertas.Toast("El alumno ya no existe.", ToastTipos.Warning, true);
          var tabitem = FindParentBaseTab();
          if (tabitem != null)
          {
            tabitem.CambiarTab("Listado");
          }
        }
      }
    }

    private void ComboTarifa_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // The locked combos are disabled, so setting their Text does not reload options.
      if (ComboTarifa.IsEnabled && ComboTarifa.SelectedValue != null)
      {
        TarId = (Guid)ComboTarifa.SelectedValue;
        // The callback runs after the options load and opens the lists after a 1000 ms delay.
        ComboUtils.CargaComboAsync(ComboTarifaOpcion, DbCore.getComboOpcionesTarifa((Guid)ComboTarifa.SelectedValue), (b, c) =>
        {
          if (NuevaAsignacion)
          {
            if (AutoApertura || AutoApertura2)
            {
              AutoApertura = false;
              Base.LanzaEnOtroHilo(1000, (d, f) =>
              {
                if (ComboTarifa.Items.Count > 1 && !AutoApertura2)
                {
                  ComboTarifa.IsDropDownOpen = true;
                  AutoApertura2 = true;
                  return;
                }
                AutoApertura2 = false;
                if (ComboTarifaOpcion.Items.Count > 1)
                {
                  ComboTarifaOpcion.IsDropDownOpen = true;
                }
              });
            }
          }
        }, true, null, true);
      }
    }

    private async void ComboTarifaOpcion_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      try
      {
        // Any missing selection, or no client, leaves the current lines as they are.
        if (ComboTarifaOpcion.SelectedValue == null || ComboTarifa.SelectedValue == null || DbCore.IdSeleccionado == Guid.Empty)
        {
          return;
        }
        TaOId = (Guid)ComboTarifaOpcion.SelectedValue;
        // A new DataSet is made for each option picked, so lines from the last option are dropped
        // before the new ones are added.
        dsBase = new DataSet();
        DataTable dt = await DbCore.GetClienteTarifaLineas(DbCore.IdSeleccionado, (Guid)ComboTarifa.SelectedValue, (Guid)ComboTarifaOpcion.SelectedValue, PrivCambiarTarifaAlumnos);
        DataGrid1.DataContext = dt.DefaultView;
        if (dsBase.Tables.Contains(dt.TableName))
        {
          dsBase.Tables.Remove(dt.TableName);
        }
        dsBase.Tables.Add(dt);
        BtnCancelar.IsEnabled = true;
      }
      catch
      {
        // Sigue
      }
    }

    /// <summary>
    /// Tabla is put back after the load, so later saves and lookups work on Clientes again.
    /// </summary>
    protected override async Task CargaDatos()
    {
      Tabla = "ClienteTarifaLineas";
      await base.CargaDatos();
      Tabla = "Clientes";
    }

    protected override bool GrabaDatos()
    {
      return base.GrabaDatos();
    }

    protected override async void PreGrabaDatos()
    {
      // The wait cursor stays on after a good run and is cleared in PosGrabaDatos.
      Mouse.OverrideCursor = Cursors.Wait;
      if (NuevaAsignacion) // Al terminar nueva Asignacion
      {
        // A non-empty string returned here means the plan could not be set: nothing is deleted,
        // the lines are emptied so the save writes none, and Cancelado makes PosGrabaDatos stop.
        if (DbCore.SetClienteTarifa(TarId, TaOId) != string.Empty)
        {
          Cancelado = true;
          dsBase.Clear();
          Mouse.OverrideCursor = null;
          await Alertas.Aviso("Importe incorrecto");
          return;
        }
        // Old lines are deleted only after SetClienteTarifa succeeds; a reassignment passes true
        // and a first assignment passes false.
        if (BorrarAsignacion)
        {
          DbCore.DelClienteTarifaLineas(DbCore.IdSeleccionado, true);
        }
        else
        {
          DbCore.DelClienteTarifaLineas(DbCore.IdSeleccionado, false);
        }
      }
    }

    protected override void PosGrabaDatos()
    {
      // Set by a failed plan save or a missing client; PreGrabaDatos has already reset the cursor
      // in the first case, and nothing is notified.
      if (Cancelado)
      {
        return;
      }
      if (NuevaAsignacion) // Al terminar nueva Asignacion
      {
        // Adds the automatic charges under code "Alt", the same code BtnPrecio_Click locks once
        // payments exist.
        DbCore.SetCargosAuto(DbCore.IdSeleccionado, "Alt", Guid.Empty, DbCore.SecSaldAut, DbCore.SecIdSeleccionada, DbCore.UsuIdSeleccionada);
        DataTable dt = DbCore.GetBusquedaClientesNoAsync(DbCore.IdSeleccionado);
        if (dt.Rows.Count > 0)
        {
          if (DbCore.dtCacheCliente != null)
          {
            // The cached search rows are patched in place, so no new search is flagged.
            BaseTab.NecesitaActualizacionBusqueda = false;
            string txtrow = "CliId ='{0}'";
            // The "D" format gives the hyphenated form that matches the CliId text, e.g. CliId
            // ='0f8e…-…'.
            txtrow = string.Format(txtrow, DbCore.IdSeleccionado.ToString("D"));
            DataRow[] rows = DbCore.dtCacheCliente.Select(txtrow);
            if (rows.Length > 0)
            {
              foreach (var row in rows)
              {
                // Each row with this id gets the fresh values; if there are none, the row is added
                // at the top.
                row.ItemArray = dt.Rows[0].ItemArray;
              }
            }
            else
            {
              DataRow row = DbCore.dtCacheCliente.NewRow();
              row.ItemArray = dt.Rows[0].ItemArray;
              DbCore.dtCacheCliente.Rows.InsertAt(row, 0);    // Insertamos el alumno mas nuevo
            }
            // Accepting changes keeps the patched cache from showing pending edits.
            DbCore.dtCacheCliente.AcceptChanges();
          }
        }
      }
      else if (HayUpdateCargosFroClienteTarifaLineas)
      {
        DbCore.UpdateCargosFromClienteTarifaLineas(DbCore.IdSeleccionado);
      }
      Mouse.OverrideCursor = null;
      // Three tables are reported, because the plan, the charges and the lines may all have
      // changed.
      NotificarDatosGuardados(1, new List<string>() { "Clientes", "Cargos", "ClienteTarifaLineas" }, true);
      TituloSelAlu.ResetCache();
    }

    private async void BtnReAsignar_Click(object sender, RoutedEventArgs e)
    {
      // Asks for the privilege, then needs a yes when payments or cashed-up or invoiced charges
      // exist; any other answer leaves everything as it was.
      if (PedirPrivilegio("TarifasReasignar", TiposPrivilegio.GrabarO))
      {
        if (DbCore.HayPagos(DbCore.IdSeleccionado))
        {
          if ((MessageDialogResult)await Alertas.Pregunta("Existen pagos en este alumno, si continua el sistema tendrá que reasignar estos pagos a los cargos de la nueva tarifa que seleccione. Es posible que se genere un pago a cuenta si sobra importe pagado.\n¿Está seguro de continuar?") != MessageDialogResult.Affirmative)
          {
            return;
          }
        }
        if (DbCore.HayCargosArqFra(DbCore.IdSeleccionado))
        {
          if ((MessageDialogResult)await Alertas.Pregunta("Existen Cargos arqueados o facturados realizados en el momento de 'Alta alumno', si continua recuerde ajustarlos manualmente para evitar duplicidades.\n¿Está seguro de continuar?") != MessageDialogResult.Affirmative)
          {
            return;
          }
        }
        // The combos open as non-editable lists, so a plan must be picked; the saved lines are
        // deleted when the next save runs.
        NuevaAsignacion = true;
        BorrarAsignacion = true;
        ComboTarifa.IsEnabled = true;
        ComboTarifa.IsEditable = false;
        ComboTarifaOpcion.IsEnabled = true;
        ComboTarifaOpcion.IsEditable = false;
        BtnContrato.Visibility = Visibility.Collapsed;
        BtnReAsignar.Visibility = Visibility.Collapsed;
        // Hidden keeps the button's layout space, unlike the Collapsed buttons above.
        BtnActualizar.Visibility = Visibility.Hidden;
        Task<DataTable> dt = DbCore.getComboTarifas(true, true, DbCore.IdSeleccionado, false);
        if (dt != null)
        {
          ComboUtils.CargaComboAsync(ComboTarifa, dt, null, true, null, true);
        }
        else
        {
          // Si no existe el alumno salimos.
          Cancelado = true;
          BaseTab.NecesitaActualizacionBusqueda = true;
          Alertas.Toast("El alumno ya no existe.", ToastTipos.Warning, true);
          var tabitem = FindParentBaseTab();
          if (tabitem != null)
          {
            tabitem.CambiarTab("Listado");
          }
        }
        // Clears the title cache so the header reads the client again.
        TituloSelAlu.ResetCache();
      }
    }

    private void NumericUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
    {
      MahApps.Metro.Controls.NumericUpDown nud = sender as MahApps.Metro.Controls.NumericUpDown;
      if (nud != null)
      {
        DataRowView dr = nud.DataContext as DataRowView;
        if (dr != null)
        {
          // The binding is OneWay, so the new count has to be copied into the row here. It goes
          // into the row that owns the control. A cleared value is
          // stored as 0.
          dr["CTLNCExa"] = nud.Value ?? 0;
        }
      }
    }

    private async void BtnPrecio_Click(object sender, RoutedEventArgs e)
    {
      DataRowView dr = DataGrid1.SelectedItem as DataRowView;
      if (dr != null)
      {
        // 'Alt' prices are locked only on an existing plan when payments exist; in a new
        // assignment, they can be edited.
        if (!NuevaAsignacion)
        {
          if (dr["CTLTaCCode"].ToString() == "Alt")
          {
            if (DbCore.HayPagos(DbCore.IdSeleccionado))
            {
              await Alertas.Aviso("Los precios de 'Alta de alumno' no se pueden modificar cuando existen pagos.\nComo alternativa puedes cambiar el importe reasignando la tarifa");
              return;
            }
          }
        }
        string txt = ModalTexto.Abre(dr["CTLImporte"].ToString(), "Personalizar precio", "Importe");
        if (txt != null)
        {
          // Any result below zero is rejected, and the row stays as it was.
          decimal i = Fun.ToDecimal(txt, -1);
          if (i < 0)
          {
            await Alertas.Aviso("Importe incorrecto");
            return;
          }
          dr["CTLImporte"] = i;
          // Total is the price times the units, e.g. 25.50 × 4 = 102.00; CTLUnidades must hold an
          // Int32, or the unboxing cast throws.
          dr["Total"] = i * (int)dr["CTLUnidades"];
          HayUpdateCargosFroClienteTarifaLineas = true;
        }
      }
    }

    private async void BtnContrato_Click(object sender, RoutedEventArgs e)
    {
      object o = await DbCore.GetCampo("Clientes", "CliContrato", DbCore.IdSeleccionado);
      string txt = String.Empty;
      if (o != null)
      {
        txt = o.ToString();
      }
      // A null result means the dialog was closed, and nothing is saved.
      string txt2 = ModalTexto.Abre(txt, "Contrato", "Puntos añadidos a las condiciones particulares del alumno", true);
      if (txt2 != null)
      {
        // Text over 2048 characters is rejected with its length, e.g. 2050, and nothing is
        // written.
        if (txt2.Length > 2048)
        {
          await Alertas.Aviso("Los puntos añadidos al contrato (condiciones particulares) del alumno superan los 2048 caracteres permitidos.\nLa longitud actual es " + txt2.Length + " caracteres.");
          return;
        }
      }
      if (txt2 != null)
      {
        // Written straight to the client row, outside the dsBase save.
        DbCore.setCampo("Clientes", DbCore.IdSeleccionado, "CliContrato", txt2);
        NotificarDatosGuardados(1, new List<string>() { "Clientes" }, true);
      }
    }

    private async void BtnActualizar_Click(object sender, RoutedEventArgs e)
    {
      // Hiding the button first stops a second click while the update runs.
      BtnActualizar.Visibility = Visibility.Hidden;
      Mouse.OverrideCursor = Cursors.Wait;
      Wait(MainGrid);
      int nreg = await DbCore.UpdateClienteTarifaLineas(DbCore.IdSeleccionado, TarId, TaOId);
      // Reloads through CargaDatos, so the lines are read with Tabla switched to
      // ClienteTarifaLineas.
      await CargaDatos();
      EndWait(MainGrid);
      Mouse.OverrideCursor = null;
      var tabitem = FindParentBaseTab();
      if (tabitem != null)
      {
        tabitem.ActualizaNombreTabs();
      }
      NotificarDatosGuardados(nreg, new List<string>() { "ClienteTarifaLineas" }, true);
    }
  }
}
