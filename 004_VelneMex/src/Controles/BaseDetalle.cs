/*
 * Loads one record, picked by DbCore.IdSeleccionado, from the table named in Tabla into dsBase and
 * binds its first row as the DataContext of a detail form. It then saves that record when the
 * control unloads, when its window closes, or when it is disposed. On Loaded, OnLoaded builds the
 * button bar, then calls NuevosDatos for a new record or CargaDatos for an existing one. Both call
 * CalculaHash after the data arrives, and that snapshot is what DsBaseCambiado and LimpiadsBase
 * compare against at save time. GrabaDatos validates the fields, runs the PreGrabaDatos and
 * PosGrabaDatos hooks, drops rows that did not change, retries the write, and can release dsBase
 * so later save paths find nothing to do.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using VelneMex.Impresion;
using MahApps.Metro.IconPacks;

namespace VelneMex.Controles;

public partial class BaseDetalle : Base
{
    /// <summary>
    /// Holds the loaded record; the first row of the first table is the bound row, and null means
    /// there is nothing left to save.
    /// </summary>
    public DataSet dsBase;

    /// <summary>
    /// When true, CargaDatos only creates an empty DataSet and skips fetching Tabla.
    /// </summary>
    protected bool dsBaseCargaLibre;

    /// <summary>
    /// Set after the first AplicaMaximos call so each control is passed to the translator only once
    /// per instance.
    /// </summary>
    private bool YaTraducido;

    private bool _Cancelado;

    /// <summary>
    /// Passed through to NotificarDatosGuardados after a successful write.
    /// </summary>
    protected bool SincronizadoInmediato;

    /// <summary>
    /// When set, Dispose saves any pending dsBase before disposing the base.
    /// </summary>
    protected bool GrabaEnDispose;

    /// <summary>
    /// Keeps the window Closing handler from being subscribed again when Loaded fires more than
    /// once.
    /// </summary>
    private bool EventClosingAsignado;

    /// <summary>
    /// Hash of the whole dsBase taken by CalculaHash; while empty, DsBaseCambiado reports no
    /// change.
    /// </summary>
    public string HashBase = string.Empty;

    /// <summary>
    /// Per-row hashes keyed by the Guid in each row's first column; LimpiadsBase uses them to find
    /// unchanged rows. Access is locked on the dictionary itself.
    /// </summary>
    private readonly Dictionary<Guid, string> ListHashBase = new Dictionary<Guid, string>();

    public bool EsNuevo;

    /// <summary>
    /// When true, a valid save sets dsBase to null, so the unload, closing and dispose paths that
    /// follow skip saving again.
    /// </summary>
    protected bool LimpiadsBaseAlGrabar = true;

    /// <summary>
    /// These con* flags are read only by OnLoaded when it builds the button bar.
    /// </summary>
    public bool conBtnAceptar = true;

    public bool conBtnCancelar = true;

    public bool conBtnEditar = true;

    public bool conBtnImprimir = true;

    public bool conBtnImprimirCartas;

    public bool conBtnAyuda = true;

    /// <summary>
    /// Each button field holds the StackPanel parent of the button returned by AddBoton; they stay
    /// null until OnLoaded runs with a Botonera, which is why callers check for null.
    /// </summary>
    protected StackPanel BtnAceptar;

    protected StackPanel BtnEditar;

    protected StackPanel BtnCancelar;

    protected StackPanel BtnImprimir;

    /// <summary>
    /// Container scanned by AplicaMaximos and EsTodoValido; when it is null, both skip their work.
    /// </summary>
    protected Panel PanelCampos { get; set; }

    /// <summary>
    /// True while CargaDatos runs; EsTodoValido returns true during that time.
    /// </summary>
    public bool EnCargaDatos { get; set; }

    public bool EnGrabaDatos { get; set; }

    /// <summary>
    /// First row of the first table, or null when there is no DataSet, no table or no row.
    /// </summary>
    public DataRow DrBase
    {
        get
        {
            if (dsBase != null && dsBase.Tables.Count != 0 && dsBase.Tables[0].Rows.Count != 0)
            {
                return dsBase.Tables[0].Rows[0];
            }
            return null;
        }
    }

    /// <summary>
    /// Compares a fresh hash with the snapshot. For example, after CalculaHash, editing a bound
    /// field changes GetHash and gives true. It reports false when no snapshot exists or when every
    /// table is empty.
    /// </summary>
    public bool DsBaseCambiado
    {
        get
        {
            if (string.IsNullOrEmpty(HashBase))
            {
                return false;
            }
            if (dsBase?.Tables.Count > 0)
            {
                if (dsBase.Tables.Cast<DataTable>().Sum((DataTable dt) => dt.Rows.Count) > 0)
                {
                    return HashBase != Dal.DbBase.GetHash(dsBase, "", false);
                }
                return false;
            }
            return false;
        }
    }

    /// <summary>
    /// Load and unload handlers are attached only outside the designer.
    /// </summary>
    public BaseDetalle()
    {
        Tabla = string.Empty;
        if (!DesignerProperties.GetIsInDesignMode(this))
        {
            base.Loaded += BaseDetalles_Loaded;
            base.Unloaded += BaseDetalles_Unloaded;
        }
    }

    /// <summary>
    /// Fetches a row for IdSeleccionado and disables the control during the fetch. Returns false
    /// when no row comes back. An exception caught after the row arrived still returns the res
    /// already set.
    /// </summary>
    protected virtual async Task<bool> NuevosDatos()
    {
        bool res = false;
        try
        {
            EsNuevo = true;
            base.IsEnabled = false;
            dsBase = new DataSet();
            dsBase.Tables.Add(await DbCore.getTable(Tabla, DbCore.IdSeleccionado));
            res = DrBase != null;
            if (!res)
            {
                return res;
            }
            // The record's own key from its first column replaces the selected id, so later loads
            // and prints use it.
            DbCore.IdSeleccionado = (Guid)DrBase[0];
            base.DataContext = dsBase.Tables[0].DefaultView[0];
            // Taken before the user can edit, so DsBaseCambiado reflects only edits made after
            // loading.
            CalculaHash();
            IsEnabled = !SoloLectura;
            AplicaMaximos();
            CargaCombos();
            if (BtnCancelar != null)
            {
                BtnCancelar.IsEnabled = true;
            }

            CargaFoto(DbCore.IdSeleccionado);
            return res;
        }
        catch (Exception exc)
        {
            if (BtnCancelar != null)
            {
                BtnCancelar.IsEnabled = true;
            }
            App.ShowException(exc);
        }
        return res;
    }

    /// <summary>
    /// Loads the selected record, or goes back to the list when nothing is selected or no row is
    /// found. EnCargaDatos is cleared in finally, even on error.
    /// </summary>
    protected virtual async Task CargaDatos()
    {
        try
        {
            EnCargaDatos = true;
            if (DbCore.IdSeleccionado == Guid.Empty)
            {
                SinSeleccion();
                return;
            }
            // In this branch nothing is bound, and DsBaseCambiado stays false because no table has
            // rows.
            if (Tabla == string.Empty || dsBaseCargaLibre)
            {
                dsBase = new DataSet();
            }
            else
            {
                IsEnabled = false;
                dsBase = new DataSet();
                dsBase.Tables.Add(await DbCore.getTable(Tabla, DbCore.IdSeleccionado));
                if (dsBase != null && dsBase.Tables.Count > 0 && dsBase.Tables[0].Rows.Count > 0)
                {
                    DataContext = dsBase.Tables[0].DefaultView[0];
                }
                // Returns to the list when the fetch produced no row to bind.
                if (DataContext == null || DrBase == null)
                {
                    SinSeleccion();
                    return;
                }
                IsEnabled = !SoloLectura && DataContext != null;
                AplicaMaximos();
                // Any change to a row of the first table enables Cancelar.
                dsBase.Tables[0].RowChanged += delegate
                {
                    if (BtnCancelar != null)
                    {
                        BtnCancelar.IsEnabled = true;
                    }
                };
            }
            await CargaCombos();

            CargaFoto(DbCore.IdSeleccionado);

            // Hashing last means changes made while loading combos or the photo count as part of
            // the baseline, not as user edits.
            CalculaHash();
        }
        catch (Exception exc)
        {
            App.ShowException(exc);
        }
        finally
        {
            EnCargaDatos = false;
        }
    }

    protected virtual async Task CargaCombos()
    {
    }

    /// <summary>
    /// Only acts when dsBase carries an "information_schema.columns" table and PanelCampos is set.
    /// For each TextBox bound by path, it looks up the matching column_name row and copies
    /// character_maximum_length into MaxLength. For example, a column with length 50 yields
    /// MaxLength 50; a DBNull length leaves MaxLength unchanged.
    /// </summary>
    protected bool AplicaMaximos()
    {
        if (dsBase != null && dsBase.Tables.Contains("information_schema.columns") && PanelCampos != null)
        {
            foreach (Control item in GetLogicalChildCollection<Control>(PanelCampos))
            {
                if (!YaTraducido)
                {
                    Base.Traductor.TraduceControl(item);
                }
                // Exact type match, so controls derived from TextBox are not given a maximum.
                if (item.GetType() == typeof(TextBox))
                {
                    TextBox textBox = (TextBox)item;
                    BindingExpression bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                    if (bindingExpression != null && bindingExpression.ParentBinding != null && bindingExpression.ParentBinding.Path != null)
                    {
                        DataRow[] array = dsBase.Tables["information_schema.columns"].Select("column_name = '" + bindingExpression.ParentBinding.Path.Path + "'");
                        if (array.Length >= 1 && array[0]["character_maximum_length"] != DBNull.Value)
                        {
                            textBox.MaxLength = Convert.ToInt32(array[0]["character_maximum_length"]);
                        }
                    }
                }
            }
            YaTraducido = true;
            return true;
        }
        // The flag is set even when nothing applied, so later calls skip translation as well.
        YaTraducido = true;
        return false;
    }

    /// <summary>
    /// With the row snapshots cleared, LimpiadsBase deletes nothing and every row stays in the
    /// save.
    /// </summary>
    protected void CancelaHash()
    {
        lock (ListHashBase)
        {
            ListHashBase.Clear();
        }
    }

    /// <summary>
    /// Removing one key keeps that row in the save even when it is unchanged.
    /// </summary>
    protected void RemoveHash(Guid key)
    {
        lock (ListHashBase)
        {
            ListHashBase.Remove(key);
        }
    }

    /// <summary>
    /// Rebuilds both snapshots. Row hashes are taken only for tables whose first column is a Guid
    /// whose name ends in "Id". Ids must be distinct across those tables, because Dictionary.Add
    /// throws on a repeated key.
    /// </summary>
    public void CalculaHash(bool FuerzaNewGuid = false)
    {
        lock (ListHashBase)
        {
            HashBase = string.Empty;
            ListHashBase.Clear();
            if (dsBase != null)
            {
                HashBase = Dal.DbBase.GetHash(dsBase, "", false);
                if (HashBase == string.Empty)
                {
                    // A placeholder keeps a taken snapshot distinguishable from "no snapshot" in
                    // DsBaseCambiado.
                    HashBase = "1";
                }
                foreach (DataTable table in dsBase.Tables)
                {
                    if (table.Columns[0].DataType != typeof(Guid) || !table.Columns[0].ColumnName.EndsWith("Id"))
                    {
                        continue;
                    }
                    foreach (DataRow row in table.Rows)
                    {
                        if (row[0] != DBNull.Value)
                        {
                            ListHashBase.Add((Guid)row[0], Dal.DbBase.GetHash(row, ""));
                        }
                        // Runs after the snapshot check, so a row given a new Guid here has no
                        // stored hash and LimpiadsBase never drops it.
                        if (FuerzaNewGuid && row[0] == DBNull.Value)
                        {
                            row[0] = Guid.NewGuid();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Marks for deletion each row whose current hash still equals its snapshot. It walks backwards
    /// because Delete on an added row removes it from the collection, and walking backwards keeps
    /// the remaining indices valid.
    /// </summary>
    private void LimpiadsBase()
    {
        if (dsBase == null)
        {
            return;
        }
        foreach (DataTable table in dsBase.Tables)
        {
            if (table.Columns[0].DataType != typeof(Guid) || !table.Columns[0].ColumnName.EndsWith("Id"))
            {
                continue;
            }
            for (int num = table.Rows.Count - 1; num >= 0; num--)
            {
                DataRow dataRow = table.Rows[num];
                if (dataRow[0] != DBNull.Value && ListHashBase.ContainsKey((Guid)dataRow[0]) && Dal.DbBase.GetHash(dataRow, "") == ListHashBase[(Guid)dataRow[0]])
                {
                    table.Rows[num].Delete();
                }
            }
        }
    }

    /// <summary>
    /// The footer notification fires only on the change from not-cancelled to cancelled.
    /// </summary>
    protected bool Cancelado
    {
        get
        {
            return _Cancelado;
        }
        set
        {
            if (value && !_Cancelado)
            {
                MainWindow.Current.mViewModelPie.NotificarDatosCancelados();
            }
            _Cancelado = value;
        }
    }

    /// <summary>
    /// Returns true without saving when the app is closing, the form is cancelled or disabled, or
    /// there is no dsBase. Returns false when validation fails, keeping dsBase, and the Closing
    /// handler then cancels the window close.
    /// </summary>
    protected virtual bool GrabaDatos()
    {
        try
        {
            EnGrabaDatos = true;
            if (App.Cerrando || Cancelado || !IsEnabled || dsBase == null)
            {
                return true;
            }
            bool result = true;
            if (PanelCampos != null)
            {
                result = EsTodoValido();
            }
            if (result)
            {
                if (DsBaseCambiado)
                {
                    PreGrabaDatos();
                    BaseTab.NecesitaActualizacionBusqueda = true;
                    // The schema table is removed before the write, so later AplicaMaximos calls
                    // find nothing to apply.
                    if (dsBase.Tables.Contains("information_schema.columns"))
                    {
                        dsBase.Tables.Remove("information_schema.columns");
                    }
                    LimpiadsBase();
                    Dal.DbBase.QuitarCamposDiferentePrefijo(dsBase);
                    // Counts failed writes. Failures one to three each wait 1000 ms and retry; on
                    // the fourth, num is 4, so the error is logged, the user is warned, the data
                    // is dropped, and navigation goes back.
                    int num = 0;
                    while (true)
                    {
                        try
                        {
                            int nReg = DbCore.setDataSet(dsBase);
                            NotificarDatosGuardados(nReg);
                            break;
                        }
                        catch (Exception ex)
                        {
                            num++;
                            if (num > 3)
                            {
                                try
                                {
                                    TorleLio.Fun.RegistraError("Controles.BaseDetalle.GrabaDatos", TorleLio.Fun.RemoveInvalidXmlChars(ex.Message), TorleLio.Fun.RemoveInvalidXmlChars(ex.StackTrace), DbCore.BBDD, DbCore.Maquina, DbCore.AppVersion.ToString());
                                }
                                catch
                                {
                                }
                                Alertas.Aviso("Hay una incidencia y no se han podido grabar los datos:\n" + ex.Message);
                                // Dropping dsBase and setting Cancelado makes every later save
                                // path return early.
                                dsBase = null;
                                Cancelado = true;
                                MainWindow.Current.BackNavegacion(false);
                                return false;
                            }
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                    PosGrabaDatos();
                }
                if (LimpiadsBaseAlGrabar)
                {
                    dsBase = null;
                }
            }
            return result;
        }
        finally
        {
            EnGrabaDatos = false;
        }
    }

    protected virtual void PreGrabaDatos()
    {
    }

    protected virtual void PosGrabaDatos()
    {
    }

    /// <summary>
    /// Collects the names of tables that still have rows, including rows marked Deleted, since
    /// Rows.Count counts them.
    /// </summary>
    private void NotificarDatosGuardados(int nReg)
    {
        List<string> list = new List<string>();
        foreach (DataTable table in dsBase.Tables)
        {
            if (table.Rows.Count > 0)
            {
                list.Add(table.TableName);
            }
        }
        NotificarDatosGuardados(nReg, list, SincronizadoInmediato);
    }

    /// <summary>
    /// Reports true when there is nothing to check. Otherwise it validates every visible
    /// DatePicker, TextBox, GRichTextBox and ComboBox with an ItemsSource, matched by exact type.
    /// It keeps going after a failure, so each invalid field is passed to ValidaCampo.
    /// </summary>
    public virtual bool EsTodoValido()
    {
        if (!base.IsVisible || Cancelado || !base.IsEnabled || dsBase == null || PanelCampos == null || EnCargaDatos)
        {
            return true;
        }
        bool result = true;
        foreach (Control item in GetLogicalChildCollection<Control>(PanelCampos))
        {
            if (item.Visibility != Visibility.Visible)
            {
                continue;
            }
            if (item.GetType() == typeof(DatePicker))
            {
                if (!ValidaCampo((DatePicker)item, DatePicker.SelectedDateProperty))
                {
                    result = false;
                }
            }
            else if (item.GetType() == typeof(TextBox))
            {
                if (!ValidaCampo((TextBox)item, TextBox.TextProperty))
                {
                    result = false;
                }
            }
            else if (item.GetType() == typeof(GRichTextBox))
            {
                if (!ValidaCampo((GRichTextBox)item, GRichTextBox.TextProperty))
                {
                    result = false;
                }
            }
            else if (item.GetType() == typeof(ComboBox) && ((ComboBox)item).ItemsSource != null && !ValidaCampo((ComboBox)item, Selector.SelectedValueProperty))
            {
                result = false;
            }
        }
        return result;
    }

    /// <summary>
    /// Saves on dispose only when GrabaEnDispose is set and data is pending.
    /// </summary>
    public override void Dispose()
    {
        if (GrabaEnDispose && dsBase != null)
        {
            GrabaDatos();
        }
        base.Dispose();
    }

    /// <summary>
    /// Leaving the view turns off photo edit mode and saves any pending data before running the
    /// OnUnloaded hook.
    /// </summary>
    private void BaseDetalles_Unloaded(object sender, RoutedEventArgs e)
    {
        FotoModoEdiccion = false;
        if (dsBase != null)
        {
            GrabaDatos();
        }
        OnUnloaded();
    }

    /// <summary>
    /// A failed save blocks the window from closing.
    /// </summary>
    private void BaseDetalle_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (dsBase != null && !GrabaDatos())
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Photo edit mode is turned on only for the "Detalles" tab. The Closing handler is attached to
    /// the hosting window at most once.
    /// </summary>
    private void BaseDetalles_Loaded(object sender, RoutedEventArgs e)
    {
        if (NombreTab == "Detalles")
        {
            FotoModoEdiccion = true;
        }
        if (!EventClosingAsignado)
        {
            Window window = Window.GetWindow(this);
            if (window != null)
            {
                window.Closing += BaseDetalle_Closing;
            }
        }
        // Set even when no window was found, so a later Loaded does not try to subscribe again.
        EventClosingAsignado = true;
        OnLoaded();
    }

    /// <summary>
    /// After a delay of 200, focus moves to the next focusable element.
    /// </summary>
    protected override void ContentRendered()
    {
        LanzaEnOtroHilo(200, delegate
        {
            MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
        });
    }

    protected virtual void CargarBotones()
    {
    }

    /// <summary>
    /// Cancels and returns to the list when nothing is selected. Otherwise it marks the record as
    /// new when the id equals ConstanteNuevoId, rebuilds the button bar, and loads data only if
    /// dsBase is still null.
    /// </summary>
    protected virtual async Task OnLoaded()
    {
        try
        {
            if (DbCore.IdSeleccionado == Guid.Empty)
            {
                Cancelado = true;
                SinSeleccion(ConCancelado: true);
            }
            else
            {
                EsNuevo = DbCore.IdSeleccionado == DbCore.ConstanteNuevoId;
                if (Botonera != null)
                {
                    Botonera.Clear();
                    // Without view privilege, only the privilege request buttons appear, and the
                    // return skips loading any data.
                    if (NoVisible)
                    {
                        Botonera.AddBoton("No tienes privilegio para visualizar");
                        Botonera.AddBoton("Pedir privilegio", PackIconMaterialKind.CircleEditOutline, BtnPrivilegioVisualizar_Click);
                        return;
                    }
                    else
                    {
                        BtnAceptar = (StackPanel)Botonera.AddBoton("Aceptar", PackIconMaterialKind.CircleEditOutline, BtnAceptar_Click).Parent;
                        if (!conBtnAceptar)
                        {
                            BtnAceptar.Visibility = Visibility.Collapsed;
                        }
                        BtnAceptar.IsEnabled = !SoloLectura;
                        BtnEditar = (StackPanel)Botonera.AddBoton("Editar", PackIconModernKind.Edit, BtnEditar_Click).Parent;
                        // Editar is shown only in read-only mode and only when conBtnEditar allows
                        // it.
                        if (!SoloLectura || !conBtnEditar)
                        {
                            BtnEditar.Visibility = Visibility.Collapsed;
                        }
                        BtnCancelar = (StackPanel)Botonera.AddBoton("Cancelar", PackIconModernKind.Undo, BtnCancelar_Click).Parent;
                        if (!conBtnCancelar)
                        {
                            BtnCancelar.Visibility = Visibility.Collapsed;
                        }
                        // Cancelar stays disabled until a row change or a new record enables it.
                        BtnCancelar.IsEnabled = false;
                        CargarBotones();
                        if (conBtnImprimir)
                        {
                            BtnImprimir = (StackPanel)Botonera.AddBoton("Imprimir", PackIconMaterialKind.Printer, Imprimir_Click).Parent;
                        }
                        if (conBtnImprimirCartas)
                        {
                            Botonera.AddBoton("Cartas e|informes", PackIconModernKind.PageRichGo, ImprimirCartas_Click);
                            Botonera.AddBoton("Impresos|oficiales", PackIconModernKind.PageRichText, ImprimirImpresos_Click);
                        }
                        // Enviar is added hidden; the BtnEnviar reference lets other code show it
                        // later.
                        BtnEnviar = Botonera.AddBoton("Enviar", PackIconModernKind.ArrowShareIn, Enviar_Click);
                        ((StackPanel)BtnEnviar.Parent).Visibility = Visibility.Collapsed;
                        if (conBtnAyuda)
                        {
                            Botonera.AddBoton("Soporte|Incidencias", PackIconModernKind.Shield, AbrirAyuda);
                        }
                    }
                }
                // A dsBase that already exists is not reloaded when the control is loaded again.
                if (dsBase == null)
                {
                    if (EsNuevo)
                    {
                        if (!(await NuevosDatos()))
                        {
                            Cancelado = true;
                            VolverListado(ConCancelado: true);
                        }
                    }
                    else
                    {
                        await CargaDatos();
                    }
                }
            }
        }
        catch (Exception exc)
        {
            App.ShowException(exc);
        }
    }

    protected virtual async Task OnUnloaded()
    {
    }

    protected override void SoloLectura_Change()
    {
    }

    /// <summary>
    /// Once edit privilege is granted, the form leaves read-only mode and Aceptar is enabled.
    /// </summary>
    protected virtual void BtnEditar_Click(object sender, RoutedEventArgs e)
    {
        if (PedirPrivilegio(GetCode(), TorleLio.TiposPrivilegio.Editar))
        {
            SoloLectura = false;
            BtnEditar.Visibility = Visibility.Collapsed;
            BtnAceptar.IsEnabled = true;
        }
    }

    /// <summary>
    /// Once view privilege is granted, NoVisible is cleared and OnLoaded runs again through
    /// LanzaEnOtroHilo to build the full button bar and load the data.
    /// </summary>
    public virtual void BtnPrivilegioVisualizar_Click(object sender, RoutedEventArgs e)
    {
        if (PedirPrivilegio(GetCode(), TorleLio.TiposPrivilegio.Ver))
        {
            NoVisible = false;
            LanzaEnOtroHilo(delegate
            {
                OnLoaded();
            });
        }
    }

    /// <summary>
    /// Returns a copy of dsBase with extra columns in the first table. Each ComboBox adds a column
    /// named after the control holding its displayed text, and each TituloSel adds one holding its
    /// Nombre.
    /// </summary>
    protected virtual DataSet DsImprimir()
    {
        if (dsBase == null)
        {
            return null;
        }
        DataSet dataSet = dsBase.Copy();
        foreach (ComboBox item in FindVisualChildren<ComboBox>((DependencyObject)base.Content))
        {
            if (item == null || dataSet.Tables[0].Rows.Count <= 0)
            {
                continue;
            }
            DataColumn dataColumn = new DataColumn(item.Name);
            dataSet.Tables[0].Columns.Add(dataColumn);
            dataSet.Tables[0].Rows[0][dataColumn] = item.Text;
        }
        foreach (TituloSel item2 in FindVisualChildren<TituloSel>((DependencyObject)base.Content))
        {
            if (item2 != null && dataSet.Tables.Count > 0)
            {
                DataColumn dataColumn2 = new DataColumn(item2.Name);
                dataSet.Tables[0].Columns.Add(dataColumn2);
                dataSet.Tables[0].Rows[0][dataColumn2] = item2.Nombre;
            }
        }
        return dataSet;
    }

    /// <summary>
    /// Impreso runs only when PreImpresion.Abre returns true.
    /// </summary>
    protected virtual void Imprimir_Click(object sender, RoutedEventArgs e)
    {
        if (DbCore.IdSeleccionado == Guid.Empty)
        {
            Alertas.Toast("No hay selección", ToastTipos.Warning);
        }
        else if (PreImpresion.Abre(NombreTab, Tabla, DsImprimir()))
        {
            Impreso(NombreTab, Tabla);
        }
    }

    /// <summary>
    /// Opens the letters preview with fixed names and an empty DataSet rather than the record's
    /// data.
    /// </summary>
    protected virtual void ImprimirCartas_Click(object sender, RoutedEventArgs e)
    {
        if (DbCore.IdSeleccionado == Guid.Empty)
        {
            Alertas.Toast("No hay selección", ToastTipos.Warning);
        }
        else if (PreImpresion.Abre("Cartas", "Clientes", new DataSet()))
        {
            Impreso("Cartas", Tabla);
        }
    }

    protected virtual void ImprimirImpresos_Click(object sender, RoutedEventArgs e)
    {
        if (DbCore.IdSeleccionado == Guid.Empty)
        {
            Alertas.Toast("No hay selección", ToastTipos.Warning);
        }
        else if (PreImpresion.Abre("Impresos", "oficiales", new DataSet()))
        {
            Impreso("Impresos", "oficiales");
        }
    }

    /// <summary>
    /// Hook called after a print preview returns true; it does nothing here.
    /// </summary>
    protected virtual void Impreso(string NombreTab, string Tabla)
    {
    }

    /// <summary>
    /// Stores the cancel state before switching to the "Listado" tab, so a cancelled form skips
    /// saving on the unload that follows.
    /// </summary>
    protected virtual void VolverListado(bool ConCancelado = true)
    {
        Cancelado = ConCancelado;
        FindParentBaseTab()?.CambiarTab("Listado");
    }

    /// <summary>
    /// Goes back to the list and shows a "No hay selección" warning.
    /// </summary>
    protected virtual void SinSeleccion(bool ConCancelado = false)
    {
        VolverListado(ConCancelado);
        Alertas.Toast("No hay selección", ToastTipos.Warning);
    }

    /// <summary>
    /// Only switches tabs; no save happens here, so saving is left to the unload, closing and
    /// dispose paths.
    /// </summary>
    protected virtual void BtnAceptar_Click(object sender, RoutedEventArgs e)
    {
        FindParentBaseTab()?.CambiarTab("Listado");
    }

    /// <summary>
    /// Cancels with the default true, so GrabaDatos returns without writing on the unload that
    /// follows.
    /// </summary>
    protected virtual void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        VolverListado();
    }
}
