/*
 * Edits an optional billing address for a row of the Clientes table. The address is linked through
 * the CliFacturacionDirId column and shown in the embedded Direcciones1 control. CargaDatos builds
 * a check box and two buttons in Botonera1. DirIdOriginal holds the candidate address id: the
 * stored one, a new Guid, or one picked with SelDirecciones. Ticking the box copies that id into
 * the column and unticking it stores DBNull. Saving first validates and saves the address, then
 * the client row.
 */
namespace VelneMex.Alumnos
{
    using Controles;
    using MahApps.Metro.IconPacks;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for DatosFacturas.xaml
    /// </summary>
    public partial class DatosFacturas : BaseDetalle
    {
        /// <summary>
        /// Created in CargaDatos, so it is null until the data has loaded.
        /// </summary>
        CheckBox CheckDatosFactura;
        Guid DirIdOriginal;
        /// <summary>
        /// Records each id that CargaDatos and Nuevo_Click assign to DirIdOriginal.
        /// Seleccionar_Click does not add to it.
        /// </summary>
        readonly List<Guid> DirIdOriginals = new List<Guid>();

        public DatosFacturas()
        {
            InitializeComponent();
            // The base class's field handling works on the address control's panel. GrabaDatos
            // saves nothing while this is null.
            PanelCampos = Direcciones1.MainPanel;
            Tabla       = "Clientes";
        }

        protected async override Task OnLoaded()
        {
            var bb = PrimerLoaded;

            await base.OnLoaded();
        }

        void CheckDatosFactura_Click(object sender, RoutedEventArgs e)
        {
            // Once unticked, the box becomes disabled. Only Nuevo_Click or Seleccionar_Click can
            // tick it again, since both set IsChecked to true before calling here.
            CheckDatosFactura.IsEnabled = CheckDatosFactura.IsChecked == true;

            Direcciones1.Visibility = CheckDatosFactura.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
            DirId = CheckDatosFactura.IsChecked == true ? DirIdOriginal : Guid.Empty;
            Direcciones1.DirId = DirId;
        }


        /// <summary>
        /// Converts between DBNull in the column and Guid.Empty in code, in both directions.
        /// </summary>
        Guid DirId
        {
            get
            {
                return DrBase["CliFacturacionDirId"] != DBNull.Value ? (Guid)DrBase["CliFacturacionDirId"] : Guid.Empty;
            }
            set
            {
                DrBase["CliFacturacionDirId"] = value == Guid.Empty ? DBNull.Value : (object)value;
            }
        }

        protected override async Task CargaDatos()
        {
            await base.CargaDatos();

            // A missing id is replaced by a fresh Guid, so DirIdOriginal is never empty after
            // loading.
            DirIdOriginal = DrBase["CliFacturacionDirId"] != DBNull.Value ? (Guid)DrBase["CliFacturacionDirId"] : Guid.NewGuid();
            DirIdOriginals.Add(DirIdOriginal);

            CheckDatosFactura = new CheckBox { IsChecked = DirId != Guid.Empty };
            CheckDatosFactura.Click += CheckDatosFactura_Click;
            CheckDatosFactura.Content = Traduce("Este alumno tiene datos de facturación") + "  ";
            Botonera1.AddChildren(CheckDatosFactura);
            Botonera1.AddBoton("Nuevos datos", PackIconModernKind.Add, Nuevo_Click);
            Botonera1.AddBoton("Seleccionar cliente existente", PackIconModernKind.Magnify, Seleccionar_Click, true);

            // Applies the loaded state to visibility and the address control. The handler ignores
            // its arguments, so nulls are fine.
            CheckDatosFactura_Click(null, null);
        }

        protected virtual void Nuevo_Click(object sender, RoutedEventArgs e)
        {
            CheckDatosFactura.IsChecked = true;
            DirIdOriginal               = Guid.NewGuid();
            DirIdOriginals.Add(DirIdOriginal);
            CheckDatosFactura_Click(null, null);
        }

        protected virtual void Seleccionar_Click(object sender, RoutedEventArgs e)
        {
            // Guid.Empty means nothing was chosen, and then the current state is left unchanged.
            var dirid = VelneMex.Facturas.SelDirecciones.Abre(VelneMex.Facturas.Direcciones.DireccionTipos.Cliente_Ingresos, false);

            if (dirid != Guid.Empty)
            {
                DirIdOriginal             = dirid;
                CheckDatosFactura.IsChecked = true;
                CheckDatosFactura_Click(null, null);
            }
        }

        protected async override Task<bool> NuevosDatos()
        {
            return await base.NuevosDatos();
        }

        protected async override Task CargaCombos()
        {
        }

        protected override bool GrabaDatos()
        {
            // Each guard reports success without saving anything.
            if (Cancelado)
                return true;
            if (!IsEnabled)
                return true;
            if (dsBase == null)
                return true;
            if (PanelCampos == null)
                return true;
            if (EnCargaDatos)
                return true;

            if (CheckDatosFactura.IsChecked.Value)
            {
                // The address is validated and saved before the client row that references it. Any
                // failure returns false and skips the later steps.
                if (!Direcciones1.EsTodoValido())
                    return false;

                // Grabo los datos de direccion
                if (!Direcciones1.GrabaDireccion())
                    return false;

                if (!base.GrabaDatos())
                    return false;
            }
            else
            {
                if (!base.GrabaDatos())
                    return false;
            }


            return true;
        }

        /// <summary>
        /// Validation applies only when the box exists and is ticked. Otherwise the page always
        /// counts as valid.
        /// </summary>
        public override bool EsTodoValido()
        {
            if (CheckDatosFactura != null)
            {
                if (CheckDatosFactura.IsChecked.Value)
                {
                    return base.EsTodoValido();
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null when there is no billing address. Otherwise it returns copies of the
        /// address tables. Each ComboBox in Direcciones1 adds a column, named after the combo box,
        /// to the first table, holding the combo box's displayed text. This needs that table to
        /// have at least one row.
        /// </summary>
        protected override DataSet DsImprimir()
        {
            if (CheckDatosFactura.IsChecked == true)
            {
                var ret = new DataSet();
                foreach (DataTable table in Direcciones1.dsBase.Tables)
                    ret.Tables.Add(table.Copy());

                foreach (ComboBox comboBox in Base.FindVisualChildren<ComboBox>((DependencyObject)Direcciones1.Content))
                {
                    if (comboBox != null)
                    {
                        DataColumn pransCountField = new DataColumn(comboBox.Name);

                        ret.Tables[0].Columns.Add(pransCountField);
                        ret.Tables[0].Rows[0][pransCountField] = comboBox.Text;
                    }
                }

                return ret;
            }

            return null;
        }
    }
}
