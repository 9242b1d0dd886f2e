/*
 * Reshapes DataTables into a Display/Value form and binds them to WPF combo boxes, item lists,
 * grid combo columns and radio-button panels. Nombres renames the _KEY/_VALUE columns in place,
 * and the loaders call it before touching "Display" or "Value". An optional boolean "Activo"
 * column hides inactive rows. An optional boolean "Defecto" column marks the row that is picked
 * when nothing is selected. The async loaders await a table, bind it, then raise the caller's
 * handler and call Inc on the given Invocador and, where allowed, on Controles.Base.BaseInvocador.
 * Selection helpers sort the bound view by Value to find a row, then clear the sort again.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace VelneMex
{
    internal class ComboUtils
    {
        public static DataTable DtVacio()
        {
            return DtVacio(string.Empty, string.Empty);
        }

        /// <summary>
        /// Value must be non-null, because its runtime type sets the Value column type; a Guid
        /// argument gives a Guid column.
        /// </summary>
        public static DataTable DtVacio(string Display, object Value)
        {
            DataTable dt = new DataTable("Combo");
            dt.Columns.Add("Display", typeof(string));
            dt.Columns.Add("Value", Value.GetType());
            // An empty Display gives a table with columns only; the Value column type comes from
            // Value, so DtVacio() yields a string column that takes text codes and Guids alike.
            if (Display != string.Empty)
                dt.Rows.Add(new object[]{Display, Value});
            return dt;
        }

        /// <summary>
        /// Las consultas de combos de dbAccess devuelven la clave y el texto como _KEY y _VALUE;
        /// los combos y las listas leen Value y Display.
        /// </summary>
        public static DataTable Nombres(DataTable dt)
        {
            if (dt == null)
                return null;
            // A rename happens only when the target name is free, so a table that already has both
            // _KEY and Value keeps both. The caller's table is changed in place, and the same
            // instance is returned.
            if (dt.Columns.Contains("_KEY") && !dt.Columns.Contains("Value"))
                dt.Columns["_KEY"].ColumnName = "Value";
            if (dt.Columns.Contains("_VALUE") && !dt.Columns.Contains("Display"))
                dt.Columns["_VALUE"].ColumnName = "Display";
            return dt;
        }

        /// <summary>
        /// Activo is set to true so the added row survives the Activo filter in CargaCombo; with
        /// Arriba it goes to index 0 instead of the end.
        /// </summary>
        public static void AddTodt(string Display, object Value, DataTable dt, bool Arriba = false)
        {
            Nombres(dt);
            DataRow dt2 = dt.NewRow();
            dt2["Display"] = Display;
            dt2["Value"] = Value;
            if (dt.Columns.Contains("Activo"))
                dt2["Activo"] = true;
            if (!Arriba)
                dt.Rows.Add(dt2);
            else
                dt.Rows.InsertAt(dt2, 0);
        }

        /// <summary>
        /// Because this is async void, callers cannot await it. The handler and the Inc calls are
        /// the only completion signal, and none fire when the combo or the awaited table is null.
        /// </summary>
        public async static void CargaComboAsync(ComboBox Combo, Task<DataTable> tdt, EventHandler mEventHandler = null, bool CargarDefecto = true, Invocador mInvocador = null, bool InvocarInc = true)
        {
            DataTable dt = await tdt;
            if (Combo != null && dt != null)
            {
                CargaCombo(Combo, dt, CargarDefecto);
                if (CargarDefecto)
                    ComboDefecto(Combo);
                if (mEventHandler != null)
                    mEventHandler(Combo, new System.EventArgs());
                if (mInvocador != null)
                    mInvocador.Inc();
                // InvocarInc lets a caller skip the shared BaseInvocador counter while still
                // bumping its own mInvocador.
                if (Controles.Base.BaseInvocador != null & InvocarInc)
                    Controles.Base.BaseInvocador.Inc();
            }
        }

        /// <summary>
        /// A null Value becomes Guid.Empty, so the Value column must accept a Guid. The row always
        /// goes first and is marked active.
        /// </summary>
        public static void AddComboTodas(DataTable dt, string Display = "Todas", object Value = null)
        {
            Nombres(dt);
            DataRow dt2 = dt.NewRow();
            dt2["Display"] = Display;
            if (Value == null)
                Value = Guid.Empty;
            dt2["Value"] = Value;
            if (dt.Columns.Contains("Activo"))
                dt2["Activo"] = true;
            dt.Rows.InsertAt(dt2, 0);
        }

        public static void CargaCombo(ComboBox Combo, DataTable dt, bool CargarDefecto = true, bool AsignaCampo = true)
        {
            Nombres(dt);
            if (AsignaCampo)
            {
                if (Combo.DisplayMemberPath != "Display")
                    Combo.DisplayMemberPath = "Display";
                if (Combo.SelectedValuePath != "Value")
                    Combo.SelectedValuePath = "Value";
            }
            if (dt.Columns.Contains("Activo"))
                dt.DefaultView.RowFilter = Combo.SelectedValue != null ? "Activo=true or Value = '" + Combo.SelectedValue?.ToString().Replace("'", "''") + "'" : "Activo=true";
            Combo.ItemsSource = dt.DefaultView;
            if (Combo.Name.ToLower().EndsWith("seccion") && !Controles.Base.DbCore.Privilegios.GetPrivilegio("TodoGrupos", TorleLio.TiposPrivilegio.Lectura))
                Combo.SetValue(MahApps.Metro.Controls.TextBoxHelper.ClearTextButtonProperty, false);
            if (CargarDefecto)
                ComboDefecto(Combo);
        }

        /// <summary>
        /// Fills Items with plain strings instead of binding the table. The view is sorted by Campo
        /// and filtered by Filtro, and it shows only rows in the Unchanged state, so rows added
        /// since the last AcceptChanges are left out.
        /// </summary>
        public static void CargaComboTexto(ComboBox Combo, DataTable dt, string Campo = "Display", string Filtro = "")
        {
            Nombres(dt);

            System.Data.DataView dv = new System.Data.DataView(dt, Filtro, Campo, System.Data.DataViewRowState.Unchanged);

            // The view is sorted, so skipping a value equal to the previous one drops every
            // duplicate. For example, A, A, B yields A, B.
            string aux = "|";
            // The typed text is saved and restored because clearing Items can change it.
            string texto = Combo.Text;
            Combo.Items.Clear();
            foreach (System.Data.DataRowView row in dv)
            {
                if (row[Campo].ToString() != aux)
                {
                    Combo.Items.Add(row[Campo].ToString());
                    aux = row[Campo].ToString();
                }
            }
            Combo.Text = texto;
        }

        /// <summary>
        /// dt must be non-null, since DefaultView is read straight from the result of Nombres.
        /// </summary>
        public static void CargaItemsSource(ItemsControl mListBox, DataTable dt, EventHandler mEventHandler = null, Invocador mInvocador = null)
        {
            mListBox.ItemsSource = Nombres(dt).DefaultView;
            if(mEventHandler != null)
                mEventHandler(mListBox, new System.EventArgs());
            mInvocador?.Inc();
            Controles.Base.BaseInvocador?.Inc();
        }
        public static void CargaItemsSource(DataGridComboBoxColumn mListBox, DataTable dt, EventHandler mEventHandler = null, Invocador mInvocador = null)
        {
            mListBox.ItemsSource = Nombres(dt).DefaultView;
            if (mEventHandler != null)
                mEventHandler(mListBox, new System.EventArgs());
            mInvocador?.Inc();
            Controles.Base.BaseInvocador?.Inc();
        }
        /// <summary>
        /// As with CargaComboAsync, the caller cannot await this; the handler and the Inc calls
        /// mark when binding is done.
        /// </summary>
        public async static void CargaItemsSourceAsync(ItemsControl mListBox, Task<DataTable> tdt, EventHandler mEventHandler = null, Invocador mInvocador = null)
        {
            DataTable dt = Nombres(await tdt);
            mListBox.ItemsSource = dt.DefaultView;
            mEventHandler?.Invoke(mListBox, new System.EventArgs());
            mInvocador?.Inc();
            Controles.Base.BaseInvocador?.Inc();
        }

        public async static void CargaItemsSourceAsync(DataGridComboBoxColumn mListBox, Task<DataTable> tdt, EventHandler mEventHandler = null, Invocador mInvocador = null)
        {
            DataTable dt = Nombres(await tdt);
            mListBox.ItemsSource = dt.DefaultView;
            mEventHandler?.Invoke(mListBox, new System.EventArgs());
            mInvocador?.Inc();
            Controles.Base.BaseInvocador?.Inc();
        }

        /// <summary>
        /// Returns false when nothing is bound, when an item is already selected, or when no row
        /// has Defecto true. It returns true without selecting anything when the table has no
        /// Defecto column. ItemsSource must be a DataView for the cast.
        /// </summary>
        public static bool ComboDefecto(ComboBox Combo)
        {
            if (Combo.ItemsSource == null || Combo.SelectedItem != null)
                return false;
            DataView CampoV = (DataView)Combo.ItemsSource;
            if (!CampoV.Table.Columns.Contains("Defecto"))
                return true;
            // DataView.Find needs the sort key set to the searched column. Clearing the sort
            // afterwards restores the view's original row order for the bound control.
            CampoV.Sort = "Defecto";
            int i = CampoV.Find(true);
            if (i < 0)
            {
                CampoV.Sort = string.Empty;
                return false;
            }
            DataRowView drv = CampoV[i];
            Combo.SelectedItem = drv;
            CampoV.Sort = string.Empty;
            return true;
        }
        /// <summary>
        /// Valor is compared against the Value column using that column's type. The current
        /// selection is left unchanged when the control is not bound to a DataView or no row
        /// matches.
        /// </summary>
        public static bool ComboSelect(ComboBox Combo, object Valor)
        {
            DataView dtv = Combo.ItemsSource as DataView;
            if (dtv != null)
            {
                dtv.Sort = "Value";
                int i = dtv.Find(Valor);
                if (i < 0)
                {
                    dtv.Sort = string.Empty;
                    return false;
                }
                DataRowView drv = dtv[i];
                Combo.SelectedItem = drv;
                dtv.Sort = string.Empty;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Uses the same sort, find and reset sequence as ComboSelect, but on a ListBox.
        /// </summary>
        public static bool ListBoxSelect(ListBox mListBox, object Valor)
        {
            DataView dtv = mListBox.ItemsSource as DataView;
            if (dtv != null)
            {
                dtv.Sort = "Value";
                int i = dtv.Find(Valor);
                if (i < 0)
                {
                    dtv.Sort = string.Empty;
                    return false;
                }
                DataRowView drv = dtv[i];
                mListBox.SelectedItem = drv;
                dtv.Sort = string.Empty;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the panel with one radio button per active row. A match with ValorSeleccionado
        /// (compared as strings) wins. When ValorSeleccionado is null, rows with Defecto true are
        /// checked. Otherwise the first visible row is used. A non-null ValorSeleccionado that
        /// matches nothing skips Defecto and falls back to the first row.
        /// </summary>
        public static ComboRadioSeleccion ComboToRadio(DataTable dt, Panel mPanel, object ValorSeleccionado, EventHandler mEventHandler)
        {
            ComboRadioSeleccion seleccion = new ComboRadioSeleccion();
            RadioButton rbDefecto = null;
            object idDefecto = null;
            Nombres(dt);
            mPanel.Children.Clear();
            foreach (DataRow item in dt.Rows)
            {
                if (!dt.Columns.Contains("Activo") || (bool)item["Activo"])
                {

                    RadioButton rb = new RadioButton
                    {
                        Margin = new System.Windows.Thickness(10, 3, 10, 3),
                        Content = item["Display"].ToString(),
                        Tag = item["Value"].ToString(),
                        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent)
                    };
                    // Only the first visible row becomes the fallback.
                    if (rbDefecto == null)
                    {
                        rbDefecto = rb;
                        idDefecto = item["Value"];
                    }

                    if (ValorSeleccionado != null)
                    {
                        // If several rows match, each is checked in turn, and seleccion ends up
                        // holding the last one.
                        if (item["Value"].ToString() == ValorSeleccionado.ToString())
                        {
                            seleccion.Id = item["Value"];
                            seleccion.Nombre = rb.Content.ToString();
                            rb.IsChecked = true;
                        }
                    }
                    else if (dt.Columns.Contains("Defecto") && (bool)item["Defecto"])
                    {
                        seleccion.Id = item["Value"];
                        seleccion.Nombre = rb.Content.ToString();
                        rb.IsChecked = true;
                    }
                    mPanel.Children.Add(rb);
                    rb.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        // The handler gets the clicked radio button as sender and null event args,
                        // so it must read the choice from the button's Tag or Content.
                        mEventHandler(rb, null);
                    };
                }
            }
            if (seleccion.Id == null && rbDefecto != null)
            {
                // With no visible rows nothing is checked and Id stays null.
                seleccion.Id = idDefecto;
                seleccion.Nombre = rbDefecto.Content.ToString();
                rbDefecto.IsChecked = true;
            }

            return seleccion;
        }
        /// <summary>
        /// Id stays null and Nombre stays empty when the panel got no buttons.
        /// </summary>
        public class ComboRadioSeleccion
        {
            public object Id;
            public string Nombre = string.Empty;
        }
    }
}
