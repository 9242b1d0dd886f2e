/*
 * Edits one record of the Conceptos table together with an editable grid of per-concept minutes
 * loaded for the current permit type, on top of the shared detail form base. When data loads or a
 * new record starts, the minutes table is appended to dsBase and bound to the grid before the hash
 * is recalculated. The income (ConConta) and expense (ConConta2) accounts are shown as a suffix in
 * the row, with the prefix in a separate box chosen from configuration by VAT type. Before saving,
 * the prefix and suffix are joined again, or new codes are allocated for a new record. Saving a
 * concept marked as a rate triggers a rate amount update afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using VelneMex.Controles;
using TorleLio;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Lógica de interacción para DetConceptos.xaml
    /// </summary>
    public partial class DetConceptos : BaseDetalle
    {
        /// <summary>
        /// Set once the income account has been allocated for a new record, so a repeated save of
        /// the same new record does not allocate again. The expense flag below does the same for
        /// ConConta2.
        /// </summary>
        private bool ConContaAsignadaIng;
        private bool ConContaAsignadaGas;
        public DetConceptos()
        {
            InitializeComponent();
            Tabla = "Conceptos";
            PanelCampos = MainPanel;
            DataGrid1.IsReadOnly = false;
        }

        protected override async Task OnLoaded()
        {
            // The title shows the permit type name from BusConceptos before the base load runs.
            TituloSel1.Nombre = Traduce("Tipo de permiso: ") + BusConceptos.PTiNombre;
            await base.OnLoaded();
        }

        protected override async Task CargaCombos()
        {
            // Combo loads are started without being awaited, so the method returns before the
            // combos are filled.
            ComboUtils.CargaComboAsync(ComboIVA, DbCore.getComboIva(true, true));
            ComboUtils.CargaComboAsync(ComboTipoClase, DbCore.getComboClaseTipos());
            ComboUtils.CargaComboAsync(ComboResaltadoClase, DbCore.getComboResaltado());
            ComboUtils.CargaComboAsync(ComboTasa, DbCore.getComboTasaTipos(true, 3));
        }

        protected override async Task<bool> NuevosDatos()
        {
            if (!await base.NuevosDatos())
                return false;
            if (EsNuevo)
            {
                // A new record has no prefix to show yet, so both account code boxes and their
                // masked fields stay hidden.
                _CodSubcuentaIng.Visibility = System.Windows.Visibility.Hidden;
                _maskedTextBoxSubcuentaIng.Visibility = System.Windows.Visibility.Hidden;
                _CodSubcuentaGas.Visibility = System.Windows.Visibility.Hidden;
                _maskedTextBoxSubcuentaGas.Visibility = System.Windows.Visibility.Hidden;
            }

            var dr = dsBase.Tables[0].Rows[0];

            // The new concept is tied to the current permit type.
            dr["ConPTiCode"] = BusConceptos.PTiCode;

            // The minutes table becomes an extra table of dsBase and the grid binds to its view,
            // so grid edits live in the same dataset as the concept row.
            var dt = await DbCore.getConceptosMinutos((Guid)dr["ConId"], BusConceptos.PTiCode);
            dsBase.Tables.Add(dt);
            DataGrid1.DataContext = dt.DefaultView;
            dt.RowChanged += (object sen, DataRowChangeEventArgs ee) =>
            {
                // Any change to a minutes row enables Cancel.
                BtnCancelar.IsEnabled = true;
            };
            // CalculaHash runs only after the minutes table has been added to dsBase.
            CalculaHash();
            DataGrid1.AplicaTipoCampos();
            return true;
        }

        protected override async Task CargaDatos()
        {
            await base.CargaDatos();
            if (dsBase == null || this.DrBase == null)
                return;

            // A non-null rate type code marks the concept as a rate; the checkbox and the
            // visibility of the rate combo follow it.
            CheckEsTasa.IsChecked = !Fun.IsNullOrDbNull(DrBase["ConTaTCode"]);
            ComboTasa.Visibility = (bool)CheckEsTasa.IsChecked ? Visibility.Visible : Visibility.Hidden;

            // Stored nine-character accounts lose their first three characters, so the field shows
            // only the suffix. For example, "700000123" becomes "000123", and SetConContaAsignada
            // prepends the prefix box text again before saving.
            if (DrBase["ConConta"].ToString().Length == 9)
                DrBase["ConConta"] = DrBase["ConConta"].ToString().Remove(0, 3);
            if (DrBase["ConConta2"].ToString().Length == 9)
                DrBase["ConConta2"] = DrBase["ConConta2"].ToString().Remove(0, 3);
            // Both prefix boxes take the ConContaSup setting when the VAT id equals
            // getGuidSuplido(). Otherwise they take ConConta and ConConta2.
            // ComboIVA_SelectionChanged applies the same rule when the selection changes.
            if ((Guid)DrBase["ConIvaId"] == DbCore.getGuidSuplido())
                _CodSubcuentaIng.Text = _CodSubcuentaGas.Text = DbCore.Privilegios.GetConfig("ConContaSup");
            else
            {
                _CodSubcuentaIng.Text = DbCore.Privilegios.GetConfig("ConConta");
                _CodSubcuentaGas.Text = DbCore.Privilegios.GetConfig("ConConta2");
            }

            DataTable dt = await DbCore.getConceptosMinutos((Guid)DrBase["ConId"], BusConceptos.PTiCode);
            // Same binding as in NuevosDatos, but the table is added only if dsBase still exists
            // after the await.
            if (this.dsBase != null)
            {
                this.dsBase.Tables.Add(dt);
                this.DataGrid1.DataContext = dt.DefaultView;
                dt.RowChanged +=
                    (object sen, DataRowChangeEventArgs ee) =>
                        {
                            this.BtnCancelar.IsEnabled = true;
                        };
                CalculaHash();
                DataGrid1.AplicaTipoCampos();
            }
        }

        protected override void PreGrabaDatos()
        {
            // Runs before saving to allocate or rebuild both full account codes.
            SetConContaAsignada(DrBase);
            SetConContaAsignada2(DrBase);
        }

        protected override void PosGrabaDatos()
        {
            if ((bool)CheckEsTasa.IsChecked)
            {
                // For a rate concept, rate amounts are updated for DbCore.IdSeleccionado after
                // saving. A positive count is notified for the two listed tables.
                var result = DbCore.ActualizarImporteTasas(DbCore.IdSeleccionado);
                if (result > 0)
                    NotificarDatosGuardados(result, new List<string>() { "ClienteTarifaLineas","TarifaLineass" });
            }
        }

        protected override bool GrabaDatos()
        {
            // A ConNombreFra of three characters or fewer, including an empty one, is stored as
            // null.
            if (DrBase != null && DrBase["ConNombreFra"] != DBNull.Value && DrBase["ConNombreFra"].ToString().Length <= 3)
                DrBase["ConNombreFra"] = DBNull.Value;

            // An unchecked rate box clears any rate type code before the base save.
            if ((bool)!CheckEsTasa.IsChecked)
                DrBase["ConTaTCode"] = DBNull.Value;
            return base.GrabaDatos();
        }

        private void SetConContaAsignada(DataRow dr)
        {
            // Allocates a code on the first save of a new record; otherwise the prefix is put back
            // on the edited suffix.
            if (EsNuevo && !ConContaAsignadaIng)
            {
                ConContaAsignadaIng = true;
                // Compares the highest ConConta under the income prefix with the highest DirConta
                // in Direcciones under the ConContaSup prefix; values that do not parse count as
                // 0. If the income maximum is not smaller, the MaxConta call with extra argument 1
                // uses the income prefix; otherwise it uses the ConContaSup prefix in Conceptos.
                dr["ConConta"] = Fun.ToInt(DbCore.MaxConta("Conceptos", "ConConta", this._CodSubcuentaIng.Text), 0) >= Fun.ToInt(DbCore.MaxConta("Direcciones", "DirConta", DbCore.Privilegios.GetConfig("ConContaSup")), 0) ?
                    DbCore.MaxConta("Conceptos", "ConConta", _CodSubcuentaIng.Text, 1) : DbCore.MaxConta("Conceptos", "ConConta", DbCore.Privilegios.GetConfig("ConContaSup"), 1);
            }
            else
            {
                // On edit, the prefix shown in the code box is prepended to the suffix the user
                // edited; a nine-character account that already carries its prefix is kept as is.
                // Changing the VAT type before saving therefore changes the stored prefix.
                if (dr["ConConta"].ToString().Length != 9)
                    dr["ConConta"] = _CodSubcuentaIng.Text + dr["ConConta"].ToString();
            }
        }

        private void SetConContaAsignada2(DataRow dr)
        {
            if (EsNuevo && !ConContaAsignadaGas)
            {
                ConContaAsignadaGas = true;
                // Same allocation for the expense account, using the expense prefix text and
                // Conceptos for both maximums. The flag keeps it to one run per new record.
                dr["ConConta2"] = Fun.ToInt(DbCore.MaxConta("Conceptos", "ConConta2", this._CodSubcuentaGas.Text), 0) >= Fun.ToInt(DbCore.MaxConta("Conceptos", "ConConta2", DbCore.Privilegios.GetConfig("ConContaSup")), 0) ?
                   DbCore.MaxConta("Conceptos", "ConConta2", _CodSubcuentaGas.Text, 1) : DbCore.MaxConta("Conceptos", "ConConta2", DbCore.Privilegios.GetConfig("ConContaSup"), 1);
            }
            else
            {
                // Same re-prefixing rule as ConConta, using the expense prefix box.
                if (dr["ConConta2"].ToString().Length != 9)
                    dr["ConConta2"] = _CodSubcuentaGas.Text + dr["ConConta2"].ToString();
            }
        }

        private void MaskedTextBoxSubcuentaIng_LostFocus(object sender, RoutedEventArgs e)
        {
            // The duplicate check runs both when each account field gains focus and when it loses
            // it.
            ChequearSubcuentaIng();
        }

        private void MaskedTextBoxSubcuentaIng_GotFocus(object sender, RoutedEventArgs e)
        {
            ChequearSubcuentaIng();
        }

        private void MaskedTextBoxSubcuentaGas_LostFocus(object sender, RoutedEventArgs e)
        {
            ChequearSubcuentaGas();
        }

        private void MaskedTextBoxSubcuentaGas_GotFocus(object sender, RoutedEventArgs e)
        {
            ChequearSubcuentaGas();
        }

        /// <summary>
        /// This is async void, so exceptions do not reach the caller and overlapping checks can
        /// finish in any order. The income and expense checks share one result box, so whichever
        /// finishes last decides what is shown.
        /// </summary>
        private async void ChequearSubcuentaIng()
        {
            if (this.DrBase == null)
                return;
            // Checks the full code (prefix box plus suffix) against other Conceptos rows,
            // excluding this ConId. A non-empty result describes the conflicting entry.
            this.TextBoxSubcuentaExistente.Text = await DbCore.CheckSubcuentaDuplicada(_CodSubcuentaIng.Text + this.DrBase["ConConta"].ToString(), (Guid)this.DrBase["ConId"], "Conceptos", "ConConta", "ConId", "ConNombre");

            if (this.TextBoxSubcuentaExistente.Text != string.Empty)
            {
                this.TextBoxSubcuentaExistente.SetValue(TextBoxHelper.WatermarkProperty, Traductor.Traduce("Cuenta de ingresos existente en Conceptos:"));
                this.TextBoxSubcuentaExistente.Visibility = System.Windows.Visibility.Visible;
            }
            else
                this.TextBoxSubcuentaExistente.Visibility = System.Windows.Visibility.Hidden;
        }

        private async void ChequearSubcuentaGas()
        {
            if (this.DrBase == null)
                return;
            this.TextBoxSubcuentaExistente.Text = await DbCore.CheckSubcuentaDuplicada(_CodSubcuentaGas.Text + this.DrBase["ConConta2"].ToString(), (Guid)this.DrBase["ConId"], "Conceptos", "ConConta2", "ConId", "ConNombre");

            if (this.TextBoxSubcuentaExistente.Text != string.Empty)
            {
                this.TextBoxSubcuentaExistente.SetValue(TextBoxHelper.WatermarkProperty, Traductor.Traduce("Cuenta de gastos existente en Conceptos:"));
                this.TextBoxSubcuentaExistente.Visibility = System.Windows.Visibility.Visible;
            }
            else
                this.TextBoxSubcuentaExistente.Visibility = System.Windows.Visibility.Hidden;
        }

        private void ComboIVA_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboTipoIva = (ComboBox)sender;
            // A null selection leaves both prefixes unchanged.
            if (comboTipoIva.SelectedValue != null)
            {
                if ((Guid)comboTipoIva.SelectedValue == DbCore.getGuidSuplido())
                    _CodSubcuentaIng.Text = _CodSubcuentaGas.Text = DbCore.Privilegios.GetConfig("ConContaSup");
                else
                {
                    _CodSubcuentaIng.Text = DbCore.Privilegios.GetConfig("ConConta");
                    _CodSubcuentaGas.Text = DbCore.Privilegios.GetConfig("ConConta2");
                }
            }
        }

        private void CheckEsTasa_Click(object sender, RoutedEventArgs e)
        {
            if ((bool)CheckEsTasa.IsChecked)
            {
                ComboTasa.Visibility = Visibility.Visible;
            }
            else
            {
                ComboTasa.Visibility = Visibility.Hidden;
                // Unchecking clears the stored rate type code at once, not only at save time.
                DrBase["ConTaTCode"] = DBNull.Value;
            }
        }
    }
}
