/*
 * Filter page for conditional client listings and letters. It fills cascading combos for type,
 * permit, rate, group, section, active state and sort order, and gives CampoFiltro the option
 * tables it needs for free filter rows. Choosing a type reloads the permit combo, and choosing a
 * permit reloads the rate combo. Buscar_Click gathers the non-empty condition strings from the
 * CampoFiltro rows and runs DbCore.ListadoClientes with the combo values. It stores the table in
 * the static DetListado.dtListado and switches to the Listado page. BtnAceptar_Listado builds only
 * a filter string from the same inputs.
 */
using Dal;
using VelneMex.Alumnos.Listado;
using VelneMex.Controles;
using static VelneMex.Controles.Alertas;
using static VelneMex.Controles.Base;
using VelneMex.Enviar;
using VelneMex.Impresion;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Alumnos
{
    /// <summary>
    /// Lógica de interacción para BusListado.xaml
    /// </summary>
    public partial class BusListado : BaseListado
    {
        public ComboBox ComboPredefinidos;

        public override bool SinControlPrivilegios() { return true; }
        public BusListado()
        {
            InitializeComponent();

            // Only the search button is turned on here. Printing, letters and sending are offered
            // by the DetListado page that shows the results.
            Tabla = string.Empty;
            conBtnBuscar = true;
            conBtnImprimir = false;
            conBtnOrden = false;
            conBtnDefecto = false;
            conBtnBaja = false;
            conBtnNuevo = false;

            ConAutoBusqueda = false;


            // Wires the cascade type → permit → rate. It is done after InitializeComponent so that
            // the named combos already exist.
            ComboTipo.SelectionChanged += ComboTipo_SelectionChanged;
            ComboPermiso.SelectionChanged += ComboPermiso_SelectionChanged;
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();

            // Combo loading and the CampoFiltro setup run only inside the PrimerLoaded branch, so
            // later loads of the page skip these database calls.
            if (PrimerLoaded)
            {
                //Combos
                ComboUtils.CargaComboAsync(ComboGrupo, DbCore.getComboGrupoClientes(true, false), null, true, null, true);
                ComboUtils.CargaComboAsync(ComboTipo, DbCore.getComboClienteTiposPTi(true), null, true, null, true);
                ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, true, true), null, true, null, true);
                CargaComboOrden();

                //Campos de filtro libre
                CampoFiltro.PanelCampos = PanelCampos;
                // The option tables and combo references go into static members of CampoFiltro.
                // InitCamposFiltro is called only after every one of them has been assigned.
                CampoFiltro.dtCampos = DtComboCampos();
                CampoFiltro.dtComboCamposPredefinidos = DtPredefinidos();
                CampoFiltro.dtComboCamposExamenes = DtExamenes();
                CampoFiltro.dtComboCamposClientes = DtClientes();
                CampoFiltro.dtOperadores = DtComboOperadores();
                CampoFiltro.dtCamposExamenes = DtComboCamposExamenes();
                CampoFiltro.dtExamenes = DtComboExamenes();
                CampoFiltro.dtPredefinidos = DbCore.getListadosPredefinidos(true);
                CampoFiltro.dtSecExa = DbCore.getComboSecciones(true, true, true);
                CampoFiltro.dtPrfExa = DbCore.getComboUsuarios(false, false, true, true);
                CampoFiltro.ComboTipo = ComboTipo;
                CampoFiltro.ComboPermiso = ComboPermiso;
                CampoFiltro.ComboSeccion = ComboSeccion;
                CampoFiltro.ComboTarifa = ComboTarifa;
                CampoFiltro.ComboGrupo = ComboGrupo;
                CampoFiltro.ComboActivo = ComboActivo;
                CampoFiltro.ComboOrden = ComboOrden;
                CampoFiltro.InitCamposFiltro();

                // Default selections are the first sort entry and index 1 of ComboActivo.
                // Buscar_Click passes that index to ListadoClientes as is.
                ComboOrden.SelectedIndex = 0;
                ComboActivo.SelectedIndex = 1;
            }
        }

        /// <summary>
        /// Each entry pairs a translated label with a comma-separated list of client columns, e.g.
        /// "CliApellido1, CliApellido2, CliNombre". The selected value reaches ListadoClientes as
        /// the ordering text.
        /// </summary>
        private void CargaComboOrden()
        {
            var dtOrden = ComboUtils.DtVacio(string.Empty, string.Empty);
            ComboUtils.AddTodt(Traduce("Nombre, Apellidos"), "CliNombre, CliApellido1, CliApellido2", dtOrden);
            ComboUtils.AddTodt(Traduce("Apellidos, Nombre"), "CliApellido1, CliApellido2, CliNombre", dtOrden);
            ComboUtils.AddTodt(Traduce("NºCliente"), "CliNumeracion", dtOrden);
            ComboUtils.AddTodt(Traduce("DNI"), "CliDNI", dtOrden);
            ComboUtils.AddTodt(Traduce("Fecha Alta"), "CliFAlta", dtOrden);
            ComboUtils.AddTodt(Traduce("Código postal"), "CliCodPos", dtOrden);
            ComboUtils.CargaCombo(ComboOrden, dtOrden, true, true);
        }

        private void ComboTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selected row with a non-null value is needed, because SelectedValue is cast to
            // Guid to filter the permits of that type.
            var drv = ComboTipo.SelectedItem as DataRowView;
            if (drv != null && ComboTipo.SelectedValue != null)
            {
                var TipPTiCode = (int)drv["TipPTiCode"];
                // When the type is cleared, the permit items are dropped instead. Losing the
                // permit selection raises ComboPermiso_SelectionChanged, which then empties
                // ComboTarifa as well.
                ComboUtils.CargaComboAsync(ComboPermiso, 
                    DbCore.getComboPermisos(true, false, (Guid)ComboTipo.SelectedValue)
                    , null, true, null, true);
            }
            else ComboPermiso.ItemsSource = null;
        }

        private void ComboPermiso_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rates depend on both the permit and the type Guid, so both combos must have a
            // selection. Otherwise the rate list is cleared.
            if (ComboTipo.SelectedItem != null && ComboPermiso.SelectedItem != null)
            {
                ComboUtils.CargaComboAsync(ComboTarifa,
                    DbCore.getComboTarifas(true, false, (Guid)ComboPermiso.SelectedValue, (Guid)ComboTipo.SelectedValue, false),
                    null, true, null, true);
            }
            else ComboTarifa.ItemsSource = null;
        }

        /// <summary>
        /// Crea el datatable de alumnos, y lo muestra en el detalle del listado
        /// </summary>
        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Rows whose GetFiltro is empty are skipped, so only filled-in conditions reach
                // the query.
                List<string> filtro = new List<string>();
                foreach (CampoFiltro c in CampoFiltro.lCamposFiltro)
                {
                    if (c.GetFiltro != string.Empty)
                        filtro.Add(c.GetFiltro);
                }

                // ComboOrden.SelectedValue is converted with ToString, so a search with no sort
                // choice throws. Like any failing query, it ends in the catch below.
                DetListado.dtListado = await DbCore.ListadoClientes(ComboTipo.SelectedValue, ComboSeccion.SelectedValue, ComboPermiso.SelectedValue, ComboTarifa.SelectedValue, ComboGrupo.SelectedValue, ComboActivo.SelectedIndex, ComboOrden.SelectedValue.ToString(), filtro);

                // DetListado reads the static dtListado when the Listado page loads, so the table
                // is assigned before the tab switch.
                FindParentBaseTab()?.CambiarTab("Listado");
            }
            catch
            {
                // Any exception from building or running the search shows this single generic
                // warning, and the tab is not switched.
                Alertas.Aviso("Alguno de los criterios de búsqueda es incorrecto.\nRevise los filtros para poder continuar.");
            }
        }

        /// <summary>
        /// Builds the same condition list as Buscar_Click but returns only the filter text from
        /// ListadoClientesFiltro. It passes neither the rate nor the sort order, and it does not
        /// switch tabs.
        /// </summary>
        public string BtnAceptar_Listado()
        {
            List<string> filtro = new List<string>();
            foreach (CampoFiltro c in CampoFiltro.lCamposFiltro)
            {
                if (c.GetFiltro != string.Empty)
                    filtro.Add(c.GetFiltro);
            }

            return DbCore.ListadoClientesFiltro(ComboTipo.SelectedValue, ComboSeccion.SelectedValue, ComboPermiso.SelectedValue, ComboGrupo.SelectedValue, ComboActivo.SelectedIndex, filtro);
        }

        /// <summary>
        /// Hides the sort combo and clears type, permit, rate and group. Clearing the type also
        /// empties the permit and rate item lists through the cascade. Section and active state
        /// keep their values.
        /// </summary>
        public void InitFiltrosFacturas()
        {
            ComboOrden.Visibility = Visibility.Collapsed;
            ComboTipo.SelectedIndex = -1;
            ComboPermiso.SelectedIndex = -1;
            ComboTarifa.SelectedIndex = -1;
            ComboGrupo.SelectedIndex = -1;
        }

        /// <summary>
        /// Single entry that DtComboCampos places right after its blank row.
        /// </summary>
        private DataTable DtPredefinidos()
        {
            var dt = ComboUtils.DtVacio(string.Empty, string.Empty);
            ComboUtils.AddTodt("--Predefinidos--", "Predefinidos", dt);
            return dt;
        }

        /// <summary>
        /// The four exam kinds, each paired with a short code.
        /// </summary>
        private DataTable DtExamenes()
        {
            var dt = ComboUtils.DtVacio(string.Empty, string.Empty);
            ComboUtils.AddTodt("Examen teórico común", "Com", dt);
            ComboUtils.AddTodt("Examen teórico especifico", "Esp", dt);
            ComboUtils.AddTodt("Examen maniobra", "Man", dt);
            ComboUtils.AddTodt("Examen circulación", "Cir", dt);
            return dt;
        }

        private DataTable DtClientes()
        {
            var dt = ComboUtils.DtVacio(string.Empty, string.Empty);
            ComboUtils.AddTodt("1ºApellido", "CliApellido1", dt);
            ComboUtils.AddTodt("2ºApellido", "CliApellido2", dt);
            ComboUtils.AddTodt("NºAlumno", "CliNumeracion", dt);
            ComboUtils.AddTodt("Código postal", "CliCodPos", dt);
            ComboUtils.AddTodt("NºRec médico", "CliNRecMedi", dt);
            ComboUtils.AddTodt("DNI", "CliDni", dt);
            ComboUtils.AddTodt("Observaciones", "CliObs", dt);
            ComboUtils.AddTodt("Motivo baja", "CliMotBaja", dt);
            ComboUtils.AddTodt("Sexo(V,M)", "CliSexCode", dt);
            ComboUtils.AddTodt("Domicilio", "_CliDomicilio", dt);
            ComboUtils.AddTodt("Municipio", "CliMunCode", dt);
            ComboUtils.AddTodt("Pueblo", "CliPoblacion", dt);
            ComboUtils.AddTodt("Teléfono", "_CliTelefonos", dt);
            ComboUtils.AddTodt("EMail", "CliEMail", dt);
            ComboUtils.AddTodt("Pais de nacimiento", "CliNacionalidad", dt);
            ComboUtils.AddTodt("Nacionalidad", "CliNacionalidad", dt);
            ComboUtils.AddTodt("Lugar de nacimiento", "CliLugarNaci", dt);
            ComboUtils.AddTodt("Total cargos", "_CliCargo", dt);
            ComboUtils.AddTodt("Total pagos", "_CliPago", dt);
            ComboUtils.AddTodt("Total saldo", "_CliSaldo", dt);
            ComboUtils.AddTodt("Día de nacimento", "_CliDiaNaci", dt);
            ComboUtils.AddTodt("Mes de nacimento", "_CliMesNaci", dt);
            ComboUtils.AddTodt("Fecha de nacimento", "CliFNaci", dt);
            ComboUtils.AddTodt("Fecha de alta", "CliFAlta", dt);
            ComboUtils.AddTodt("Fecha de baja", "CliFBaja", dt);
            ComboUtils.AddTodt("Fecha obtención permiso", "CliFOpt", dt);
            ComboUtils.AddTodt("Fecha último movimiento caja", "_MovFecha", dt);
            ComboUtils.AddTodt("Fecha contrato", "CliFContrato", dt);
            ComboUtils.AddTodt("Fecha caduca DNI", "CliFDNI", dt);

            return dt;
        }

        /// <summary>
        /// Starts with a blank row, then merges the predefined, exam and client lists in that order
        /// to form the full field list for CampoFiltro.
        /// </summary>
        private DataTable DtComboCampos()
        {
            var dt = ComboUtils.DtVacio(string.Empty, string.Empty);
            ComboUtils.AddTodt(string.Empty, string.Empty, dt);

            dt.Merge(DtPredefinidos());
            dt.Merge(DtExamenes());
            dt.Merge(DtClientes());

            return dt;
        }

        //Campos de filtro para examenes
        private DataTable DtComboExamenes()
        {
            // Each value is a complete condition with no placeholder. It is unlike the operator
            // templates, which need a value entered by the user.
            var dt = ComboUtils.DtVacio(string.Empty, string.Empty);
            ComboUtils.AddTodt(string.Empty, string.Empty, dt);
            ComboUtils.AddTodt("Presentado", @" ConvocatoriaExa$ IS NOT NULL", dt);
            ComboUtils.AddTodt("Nunca presentado", @" ConvocatoriaExa$ IS NULL", dt);
            ComboUtils.AddTodt("Aún no Apto", @" Resultado$ <> 'Apto'", dt);
            ComboUtils.AddTodt("Aún no Apto + Nunca presentado", @" (Resultado$ <> 'Apto' or ConvocatoriaExa$ IS NULL)", dt);
            ComboUtils.AddTodt("Resultado Apto", @" Resultado$ = 'Apto'", dt);
            ComboUtils.AddTodt("Resultado No apto", @" Resultado$ = 'No Apto'", dt);
            ComboUtils.AddTodt("Falta justificada", @" Resultado$ = 'Falta justificada'", dt);
            ComboUtils.AddTodt("Falta sin justificar", @" Resultado$ = 'Falta sin justificar'", dt);
            ComboUtils.AddTodt("Caducado", @" Resultado$ = 'Caducado'", dt);
            ComboUtils.AddTodt("Sin confirmar", @" Resultado$ = 'Sin confirmar'", dt);
            ComboUtils.AddTodt("Es último realizado", @" EsUltimo$ = '1'", dt);
            ComboUtils.AddTodt("Transmisión Manual", @" Transmision$ = 'Manual'", dt);
            ComboUtils.AddTodt("Transmisión Automática", @" Transmision$ = 'Automática'", dt);

            return dt;
        }

        //Campos de filtro para examenes
        private DataTable DtComboCamposExamenes()
        {
            // Exam field names that are compared through the operator templates of
            // DtComboOperadores.
            var dt = ComboUtils.DtVacio(string.Empty, string.Empty);
            ComboUtils.AddTodt(string.Empty, string.Empty, dt);
            ComboUtils.AddTodt("Nº Solicitud", "NSolicitud$", dt);
            ComboUtils.AddTodt("Nº Convocatoria solicitud", "ConvocatoriaSol$", dt);
            ComboUtils.AddTodt("Nº Convocatoria Examen", "ConvocatoriaExa$", dt);
            ComboUtils.AddTodt("Tipo Exp. (Nuevo,Pendiente,Repetidor)", "TipoExp$", dt);
            ComboUtils.AddTodt("Última fecha realización", "FechaExa$", dt);
            ComboUtils.AddTodt("Última fecha presentación", "FechaPre$", dt);

            return dt;
        }

        //Tipos de operadores matemáticos y lógicos
        private DataTable DtComboOperadores()
        {
            // Each value is a comparison fragment with composite-format placeholders. Substituting
            // "ana" into Contiene gives " like '%ana%'". Entre is the only template with two
            // placeholders, {0} and {1}, for the lower and upper bound.
            var dt = ComboUtils.DtVacio(string.Empty, string.Empty);
            ComboUtils.AddTodt(string.Empty, string.Empty, dt);
            ComboUtils.AddTodt("Igual a", " = '{0}'", dt);
            ComboUtils.AddTodt("Distinto a", " <> '{0}'", dt);
            ComboUtils.AddTodt("Mayor que", " > '{0}'", dt);
            ComboUtils.AddTodt("Mayor o igual que", " >= '{0}'", dt);
            ComboUtils.AddTodt("Menor que", " < '{0}'", dt);
            ComboUtils.AddTodt("Menor o igual que", " <= '{0}'", dt);
            ComboUtils.AddTodt("Contiene", " like '%{0}%'", dt);
            ComboUtils.AddTodt("No contiene", " not like '%{0}%'", dt);
            ComboUtils.AddTodt("Comienza por", " like '{0}%'", dt);
            ComboUtils.AddTodt("Termina por", " like '%{0}'", dt);
            ComboUtils.AddTodt("Entre", " between '{0}' and '{1}'", dt);
            return dt;
        }

    }
}
