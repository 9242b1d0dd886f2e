/*
 * Detail form for a row of the Secciones table on top of BaseDetalle, which holds the row (DrBase,
 * dsBase) and calls these overrides to load, create and save. Both the new-record and the
 * existing-record paths end by loading the phones of the GDomicilio1 address control, and that
 * control's validation must pass before saving.
 */
using System.Threading.Tasks;
using System.Windows;
using Dal;
using VelneMex.Controles;
using static VelneMex.Controles.Base;

namespace VelneMex.TablasMaestras
{
    public partial class DetSecciones : BaseDetalle
    {
        public DetSecciones()
        {
            InitializeComponent();
            Tabla = "Secciones";

            PanelCampos = MainPanel;
            // Field permissions are set once, here, from DbCore.EsSuper.
            if (!DbCore.EsSuper)
            {
                DatePickerBaja.IsEnabled = false;
                CheckActivo.IsEnabled = false;
            }
            else
                TextBoxAues.Visibility = Visibility.Visible;
        }

        protected override async Task OnLoaded()
        {
            _ = PrimerLoaded;
            await base.OnLoaded();
        }

        protected override async Task<bool> NuevosDatos()
        {
            // If the base refuses to create the record, phones are not loaded and false is passed
            // back.
            if (!await base.NuevosDatos())
                return false;
            await GDomicilio1.CargaTelefonos(this);
            return true;
        }

        protected override async Task CargaDatos()
        {
            await base.CargaDatos();
            await GDomicilio1.CargaTelefonos(this);
        }

        protected override bool GrabaDatos()
        {
            if (!GDomicilio1.Valida(this))
                return false;
            // Only the row matching DbCore.SecIdSeleccionada with a non-DBNull SecProCode updates
            // the global code, and it is assigned before base.GrabaDatos runs.
            if ((System.Guid)DrBase["SecId"] == DbCore.SecIdSeleccionada && !Fun.IsNullOrDbNull(DrBase["SecProCode"]))
                DbCore.SecProCode = System.Convert.ToInt32(DrBase["SecProCode"]);
            return base.GrabaDatos();
        }

        protected override async Task CargaCombos()
        {
            // These loads are started without await; Director and Titular use the same user flags,
            // Teorica a different set.
            ComboUtils.CargaComboAsync(ComboDirector, DbCore.getComboUsuariosAsync(true, true, true, true), null, true);
            ComboUtils.CargaComboAsync(ComboTitular, DbCore.getComboUsuariosAsync(true, true, true, true), null, true);
            ComboUtils.CargaComboAsync(ComboTeorica, DbCore.getComboUsuariosAsync(false, true, false, true), null, true);
            ComboUtils.CargaComboAsync(ComboJefatura, DbCore.getComboJefaturas(true), null, true);
            ComboUtils.CargaComboAsync(ComboZona, DbCore.getComboZonas(true), null, true);
            ComboUtils.CargaComboAsync(ComboFrSGastos, DbCore.getComboFraSeries(false), null, true);
            ComboUtils.CargaComboAsync(ComboFrSIngresos, DbCore.getComboFraSeries(true), null, true);
            GDomicilio1.CargaCombos(this);
        }

        private void BtnCabecera_Click(object sender, RoutedEventArgs e)
        {
            var dr = dsBase.Tables[0].Rows[0];
            // Builds a three-line letterhead: denomination, name and NAE/section; street,
            // municipality, postal code and province, taken from the address combos' shown text;
            // then the director's shown name. For example, SecNAE 12 and SecSeccion 3 give "12/3".
            dr["SecEncabezadoCartas"] = dr["SecDenominacion"]?.ToString() + " " + dr["SecNombre"]?.ToString() + " " + dr["SecNAE"]?.ToString() + "/" + dr["SecSeccion"]?.ToString() + System.Environment.NewLine +
                                  dr["SecVia"]?.ToString() + ". " + GDomicilio1.ComboMunicipio.Text + " " + dr["SecCodPos"]?.ToString() + " (" + GDomicilio1.ComboProvincia.Text + ")" + System.Environment.NewLine +
                                  "Director: " + ComboDirector.Text;
        }
    }
}
