/*
 * Binds a postal-address form to the columns of a record whose names start with Prefijo, and fills
 * its lookup combos for the Clientes, Usuarios or Secciones table that the prefix selects. After
 * load, CargaCombos seeds the via, province, municipality and town lists from the stored postal
 * code. Editing the postal code then reloads province, municipality and town through CargaCodPos.
 * dtCodPos holds the postal-code lookup rows and is shared with the municipality handler, which
 * filters towns by it. CargaTelefonos and CargaRedesSociales add their tables to the caller's
 * DataSet, and Valida reads them back from there.
 */
using VelneMex.Alumnos;
using MahApps.Metro.IconPacks;
using DevComponents.WPF.Controls;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
namespace VelneMex.Controles
{
    /// <summary>
    /// Lógica de interacción para GDomicilio.xaml
    /// </summary>
    public partial class GDomicilio : Base
    {
        /// <summary>
        /// Lookup rows for the current postal code; while this is null, choosing a municipality
        /// does not refilter the towns.
        /// </summary>
        private DataTable dtCodPos;
        /// <summary>
        /// Column prefix; "Cli", "Usu" and "Sec" are the only values the methods below act on.
        /// </summary>
        private string _Prefijo = "Cli";
        public GDomicilio()
        {
            InitializeComponent();
            this.Loaded += GDomicilio_Loaded;
        }
        /// <summary>
        /// The bindings are built here from Prefijo, so the prefix must be set before the control
        /// loads; with "Cli" the via combo binds to CliTViId. Changing Prefijo afterwards does not
        /// rebind.
        /// </summary>
        private void GDomicilio_Loaded(object sender, RoutedEventArgs e)
        {
            if(!Prefijo.Equals("Cli"))
            {
                RedesSociales1.Visibility = System.Windows.Visibility.Collapsed;
            }
            ComboVia.SetBinding(ComboBox.SelectedValueProperty, new Binding(Prefijo + "TViId"));
            // The postal code and town bind Text rather than SelectedValue, so a typed value
            // reaches the record column even when it is not in the list.
            ComboCodPos.SetBinding(ComboBox.TextProperty, new Binding(Prefijo + "CodPos"));
            ComboProvincia.SetBinding(ComboBox.SelectedValueProperty, new Binding(Prefijo + "ProCode"));
            ComboMunicipio.SetBinding(ComboBox.SelectedValueProperty, new Binding(Prefijo + "MunCode"));
            ComboPoblacion.SetBinding(ComboBox.TextProperty, new Binding(Prefijo + "Poblacion"));
            NombreVia.SetBinding(TextBox.TextProperty, new Binding(Prefijo + "Via"));
            Numero.SetBinding(TextBox.TextProperty, new Binding(Prefijo + "NVia"));
            Planta.SetBinding(TextBox.TextProperty, new Binding(Prefijo + "Planta"));
            Puerta.SetBinding(TextBox.TextProperty, new Binding(Prefijo + "Puerta"));
            Escalera.SetBinding(TextBox.TextProperty, new Binding(Prefijo + "Escalera"));
            Portal.SetBinding(TextBox.TextProperty, new Binding(Prefijo + "Portal"));
            Bloque.SetBinding(TextBox.TextProperty, new Binding(Prefijo + "Bloque"));
            Kilometro.SetBinding(TextBox.TextProperty, new Binding(Prefijo + "Km"));
            Hectometro.SetBinding(TextBox.TextProperty, new Binding(Prefijo + "Hm"));
            Email.SetBinding(TextBox.TextProperty, new Binding(Prefijo + "EMail"));
        }
        /// <summary>
        /// Reads the first row of the table that matches Prefijo and expects it to exist, since
        /// Rows[0] is read without a count check. Any other prefix leaves the municipality list and
        /// dtCodPos untouched.
        /// </summary>
        public void CargaCombos(BaseDetalle mBaseDetalle)
        {
            ComboUtils.CargaComboAsync(ComboVia, DbCore.getComboTipoVias(true, mBaseDetalle.EsNuevo, true), null, true, null, true);
            ComboUtils.CargaComboAsync(ComboProvincia, DbCore.getComboProvincias(true, false), null, true, null, true);
            if (Prefijo.Equals("Cli"))
            {
                ComboUtils.CargaComboAsync(ComboMunicipio, DbCore.getComboMunicipios(mBaseDetalle.dsBase.Tables["Clientes"].Rows[0][Prefijo + "CodPos"].ToString()), null, true, null, true);
                ComboPoblacion.SelectedValue = mBaseDetalle.dsBase.Tables["Clientes"].Rows[0][Prefijo + "Poblacion"].ToString();
                // Loaded synchronously so that municipality changes can filter towns as soon as
                // the form is shown; a non-numeric code becomes 0 through Fun.ToInt.
                dtCodPos = DbCore.GetPobMunCodPosNoAsync(Fun.ToInt(mBaseDetalle.dsBase.Tables["Clientes"].Rows[0][Prefijo + "CodPos"].ToString(), 0));
            }
            if (Prefijo.Equals("Usu"))
            {
                ComboUtils.CargaComboAsync(ComboMunicipio, DbCore.getComboMunicipios(mBaseDetalle.dsBase.Tables["Usuarios"].Rows[0][Prefijo + "CodPos"].ToString()), null, true, null, true);
                ComboPoblacion.SelectedValue = mBaseDetalle.dsBase.Tables["Usuarios"].Rows[0][Prefijo + "Poblacion"].ToString();
                dtCodPos = DbCore.GetPobMunCodPosNoAsync(Fun.ToInt(mBaseDetalle.dsBase.Tables["Usuarios"].Rows[0][Prefijo + "CodPos"].ToString(), 0));
            }
            if (Prefijo.Equals("Sec"))
            {
                ComboUtils.CargaComboAsync(ComboMunicipio, DbCore.getComboMunicipios(mBaseDetalle.dsBase.Tables["Secciones"].Rows[0][Prefijo + "CodPos"].ToString()), null, true, null, true);
                ComboPoblacion.SelectedValue = mBaseDetalle.dsBase.Tables["Secciones"].Rows[0][Prefijo + "Poblacion"].ToString();
                dtCodPos = DbCore.GetPobMunCodPosNoAsync(Fun.ToInt(mBaseDetalle.dsBase.Tables["Secciones"].Rows[0][Prefijo + "CodPos"].ToString(), 0));
            }
        }
        public string Prefijo {
            get
            {
                return _Prefijo;
            }
            set
            {
                _Prefijo = value;
            }
        }
        /// <summary>
        /// Phones are checked first, and social networks only when the phones pass; both tables
        /// must already be in dsBase, where CargaTelefonos and CargaRedesSociales put them.
        /// </summary>
        public bool Valida(BaseDetalle mBaseDetalle)
        {
            bool blnRes = true;
            if(!Telefono1.Valida(mBaseDetalle.dsBase.Tables["Telefonos"]))
                blnRes = false;
            else if(!RedesSociales1.Valida(mBaseDetalle.dsBase.Tables["RedesSociales"]))
                blnRes = false;
            return blnRes;
        }
        /// <summary>
        /// Passes when the record table has no rows, when the address is empty, or when
        /// Fun.ValidateEmail accepts it; an unrecognised prefix fails.
        /// </summary>
        public bool ValidaEmail(BaseDetalle mBaseDetalle)
        {
            if(Prefijo.Equals("Cli"))
                return mBaseDetalle.dsBase.Tables["Clientes"].Rows.Count() == 0 || Fun.ValidateEmail(mBaseDetalle.dsBase.Tables["Clientes"].Rows[0][Prefijo + "EMail"].ToString()) || mBaseDetalle.dsBase.Tables["Clientes"].Rows[0][Prefijo + "EMail"].ToString() == string.Empty;
            if (Prefijo.Equals("Usu"))
                return mBaseDetalle.dsBase.Tables["Usuarios"].Rows.Count() == 0 || Fun.ValidateEmail(mBaseDetalle.dsBase.Tables["Usuarios"].Rows[0][Prefijo + "EMail"].ToString()) || mBaseDetalle.dsBase.Tables["Usuarios"].Rows[0][Prefijo + "EMail"].ToString() == string.Empty;
            if (Prefijo.Equals("Sec"))
                return mBaseDetalle.dsBase.Tables["Secciones"].Rows.Count() == 0 || Fun.ValidateEmail(mBaseDetalle.dsBase.Tables["Secciones"].Rows[0][Prefijo + "EMail"].ToString()) || mBaseDetalle.dsBase.Tables["Secciones"].Rows[0][Prefijo + "EMail"].ToString() == string.Empty;
            return false;
        }
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this reads as: no rows, or (length 5 or 0)
        /// together with Fun.EsNumero accepting the text. For example, "28001" passes the length
        /// test and "2800" fails it. Unrecognised prefixes fail.
        /// </summary>
        public bool ValidaCP(BaseDetalle mBaseDetalle)
        {
            if (Prefijo.Equals("Cli"))
                return mBaseDetalle.dsBase.Tables["Clientes"].Rows.Count() == 0 || (mBaseDetalle.dsBase.Tables["Clientes"].Rows[0][Prefijo + "CodPos"].ToString().Length == 5 || mBaseDetalle.dsBase.Tables["Clientes"].Rows[0][Prefijo + "CodPos"].ToString().Length == 0) && Fun.EsNumero(mBaseDetalle.dsBase.Tables["Clientes"].Rows[0][Prefijo + "CodPos"].ToString());
            if (Prefijo.Equals("Usu"))
                return mBaseDetalle.dsBase.Tables["Usuarios"].Rows.Count() == 0 || (mBaseDetalle.dsBase.Tables["Usuarios"].Rows[0][Prefijo + "CodPos"].ToString().Length == 5 || mBaseDetalle.dsBase.Tables["Usuarios"].Rows[0][Prefijo + "CodPos"].ToString().Length == 0) && Fun.EsNumero(mBaseDetalle.dsBase.Tables["Usuarios"].Rows[0][Prefijo + "CodPos"].ToString());
            if (Prefijo.Equals("Sec"))
                return mBaseDetalle.dsBase.Tables["Secciones"].Rows.Count() == 0 || (mBaseDetalle.dsBase.Tables["Secciones"].Rows[0][Prefijo + "CodPos"].ToString().Length == 5 || mBaseDetalle.dsBase.Tables["Secciones"].Rows[0][Prefijo + "CodPos"].ToString().Length == 0) && Fun.EsNumero(mBaseDetalle.dsBase.Tables["Secciones"].Rows[0][Prefijo + "CodPos"].ToString());
            return false;
        }
        /// <summary>
        /// The dropdown is closed at once and a modal picker is used instead; only a confirmed pick
        /// sets the text and forces a reload.
        /// </summary>
        private void ComboCodPos_DropDownOpened(object sender, EventArgs e)
        {
            ComboCodPos.IsDropDownOpen = false;
            CodPos mCodPos = new CodPos();
            BaseModal mnuAyuda = new BaseModal();
            if (mnuAyuda.Abre("Códigos postales", mCodPos) == true)
            {
                ComboCodPos.Text = mCodPos.CodPosSeleccionado.ToString();
                CargaCodPos(true);
            }
        }

        /// <summary>
        /// Remembers the text on entry so that LostFocus reloads only if the code changed.
        /// </summary>
        private void ComboCodPos_GotFocus(object sender, RoutedEventArgs e)
        {
            CodPosEnEntrada = ComboCodPos.Text;
        }

        private void ComboCodPos_LostFocus(object sender, RoutedEventArgs e)
        {
            CargaCodPos(CodPosEnEntrada != ComboCodPos.Text);
        }
        string CodPosEnEntrada = string.Empty;
        /// <summary>
        /// The province is the code divided by 1000: 28001 gives 28, and 8001 gives 8 and is padded
        /// to "08001". Codes below 1000 give 0, and nothing loads. With Renovar false, only the
        /// entry text is reset. If the lookup returns no rows, the combos keep their values.
        /// </summary>
        async void CargaCodPos(bool Renovar)
        {
            CodPosEnEntrada = ComboCodPos.Text;
            int CodPos = Fun.ToInt(ComboCodPos.Text, 0);
            int CodPro = CodPos / 1000;
            if (CodPro > 0)
            {
                if (Renovar)
                {
                    DataTable dt = await DbCore.GetPobMunCodPos(CodPos);
                    if (dt.Rows.Count > 0)
                    {
                        // Cleared while the combos reload so that the SelectionChanged raised by
                        // setting the municipality does not filter towns; the towns are filtered
                        // explicitly just below instead.
                        dtCodPos = null;
                        ComboCodPos.Text = CodPos.ToString().PadLeft(5, '0');
                        ComboProvincia.SelectedValue = CodPro;
                        // Uses the padded five-digit code rather than the text as typed.
                        ComboUtils.CargaCombo(ComboMunicipio, await DbCore.getComboMunicipios(CodPos.ToString().PadLeft(5, '0')), true, true);
                        // The first lookup row's Value picks the municipality and, through the row
                        // filter below, limits the towns to those of that municipality.
                        ComboMunicipio.SelectedValue = dt.Rows[0]["Value"];
                        ComboUtils.CargaComboTexto(ComboPoblacion, dt, "PobNombre", "Value = '" + dt.Rows[0]["Value"]?.ToString() + "'");
                        ComboPoblacion.Text = dt.Rows[0]["PobNombre"].ToString();
                        // The dropdowns open only when more than one choice exists, prompting a
                        // pick.
                        if (ComboMunicipio.Items.Count > 1)
                        {
                            ComboMunicipio.IsDropDownOpen = true;
                        }
                        if (ComboPoblacion.Items.Count > 1)
                        {
                            ComboPoblacion.IsDropDownOpen = true;
                        }
                        // Stored only after loading finishes, so that later municipality changes
                        // refilter towns from this lookup.
                        dtCodPos = dt;
                    }
                }
            }
        }

        /// <summary>
        /// Refills the towns with the lookup rows whose Value matches the chosen municipality.
        /// Nothing happens when no lookup is held or when the change only removed items.
        /// </summary>
        private void ComboMunicipio_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dtCodPos != null && e.AddedItems.Count > 0)
            {
                ComboUtils.CargaComboTexto(ComboPoblacion, dtCodPos, "PobNombre", "Value = '" + ComboMunicipio.SelectedValue?.ToString() + "'");
                if (ComboPoblacion.Items.Count > 1)
                {
                    ComboPoblacion.IsDropDownOpen = true;
                }
            }
        }
        /// <summary>
        /// Loads the phones for DbCore.IdSeleccionado, sorted by TelOrden, binds them to Telefono1
        /// and adds the table to dsBase so that Valida can find it, then calls CalculaHash(false)
        /// with the table in place. Errors are shown as a toast and not rethrown, so the caller
        /// continues without the table.
        /// </summary>
        public async Task CargaTelefonos(BaseDetalle mBaseDetalle)
        {
            try
            {
                DataTable dt = await DbCore.getTable("Telefonos", DbCore.IdSeleccionado, "", "OrigenId");
                Telefono1.OriId = DbCore.IdSeleccionado;
                Telefono1.DataContext = dt.DefaultView;
                dt.DefaultView.Sort = "TelOrden";
                mBaseDetalle.dsBase.Tables.Add(dt);
                mBaseDetalle.CalculaHash(false);
            }
            catch (Exception ex)
            {
                Alertas.Toast(ex);
            }
        }
        /// <summary>
        /// Follows the same pattern for social networks, sorted by RedOrden and bound to
        /// RedesSociales1.
        /// </summary>
        public async Task CargaRedesSociales(BaseDetalle mBaseDetalle)
        {
            try
            {
                DataTable dt = await DbCore.getRedesSocialesSeleccionado();
                RedesSociales1.DataContext = dt.DefaultView;
                dt.DefaultView.Sort = "RedOrden";
                mBaseDetalle.dsBase.Tables.Add(dt);
                mBaseDetalle.CalculaHash(false);
            }
            catch (Exception ex)
            {
                Alertas.Toast(ex);
            }
        }

        /// <summary>
        /// Selecting the entry whose value is Guid.Empty reloads the list with other arguments to
        /// DbCore.getComboTipoVias. It then restores the previous choice, taken from the removed
        /// item, or keeps the Empty value when nothing was removed.
        /// </summary>
        private void ComboVia_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboVia.SelectedValue != null && (Guid)ComboVia.SelectedValue == Guid.Empty)
            {
                object TViId = ComboVia.SelectedValue;
                if (e.RemovedItems.Count > 0)
                    TViId = ((DataRowView)e.RemovedItems[0])["Value"];
                ComboUtils.CargaComboAsync(ComboVia, DbCore.getComboTipoVias(true, true, false), (object o, EventArgs x) =>
                {
                    // The dropdown is reopened through Base.LanzaEnOtroHilo rather than directly
                    // inside the reload callback.
                    Base.LanzaEnOtroHilo(100, (object s, EventArgs ex) =>
                    {
                        ComboVia.IsDropDownOpen = true;
                    });
                    ComboVia.SelectedValue = TViId;
                },
                    true, null, true);
            }
        }
    }
}
