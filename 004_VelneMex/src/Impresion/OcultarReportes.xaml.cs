/*
 * Lets the user choose which print report templates stay visible: general ones found as .frx files
 * on disk and personal ones returned by the database for the report group. Abre attaches the
 * PreImpresion, shows the control in a BaseModal and returns true only when the modal result is
 * true. On load, each list gets a boolean Activo column that is true unless the report's name is
 * in PreImpresion's hidden list. On accept, the names of unchecked rows are written back as the
 * new hidden lists, then a saved-data notice and Privilegios.Inicia run before the modal closes.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using static VelneMex.Controles.Base;
using VelneMex.Controles;

namespace VelneMex.Impresion
{
    public partial class OcultarReportes : BaseControlModal
    {
        /// <summary>
        /// Set by Abre before the control is shown, so the Loaded handler and Aceptar_Click can
        /// read it.
        /// </summary>
        private PreImpresion mPreImpresion;
        private DataTable dtListGenerales;
        private DataTable dtListPersonalizados;

        public OcultarReportes()
        {
            InitializeComponent();
            Loaded += OcultarReportes_Loaded;
        }

        public static bool Abre(PreImpresion mPreImpresion)
        {
            var control = new OcultarReportes()
            {
                mPreImpresion = mPreImpresion
            };
            control.LabelReporte.Content = mPreImpresion.GrupoReporte;

            BaseModal mod = new BaseModal();
            var result =  mod.Abre("Ver/ocultar reportes", control);

            return result == true;
        }

        private void OcultarReportes_Loaded(object sender, RoutedEventArgs e)
        {
            // Stays disabled until the async personal load finishes, because dtListPersonalizados
            // is null before then and Aceptar_Click reads its rows.
            BaseModal.BtnAceptar.IsEnabled = false;

            List<string> ocultosGenerales = mPreImpresion.GetGeneralesOcultos();

            // Cargar reportes generales
            dtListGenerales = ComboUtils.DtVacio();
            // The code writes Display and Value into these rows, so the table from DtVacio has
            // those columns; Activo is added to hold the checkbox state.
            dtListGenerales.Columns.Add("Activo", typeof(bool));
            CargarReportes(mPreImpresion.DirReporte, dtListGenerales, ocultosGenerales);
            // Files from both directories go into one table, so a name present in both appears
            // twice and both rows follow the same hidden entry.
            if (mPreImpresion.DirReporteAux != string.Empty)
            {
                CargarReportes(mPreImpresion.DirReporteAux, dtListGenerales, ocultosGenerales);
            }
            ComboUtils.CargaItemsSource(ListGenerales, dtListGenerales);


            // Cargar reportes personalizados
            ComboUtils.CargaItemsSourceAsync(ListPersonalizados, VelneMex.Controles.Base.DbCore.GetReportesPersonales(mPreImpresion.GrupoReporte), 
                (sender_, e_) =>
                {
                    List<string> ocultosPersonales = mPreImpresion.GetPersonalesOcultos();
                    // Uses the table behind the bound DataView, so the added Activo column is the
                    // one the list shows and edits.
                    dtListPersonalizados = ((DataView)ListPersonalizados.ItemsSource).Table;
                    dtListPersonalizados.Columns.Add("Activo", typeof(bool));
                    foreach (DataRow row in dtListPersonalizados.Rows)
                    {
                        // Matched by RPeNombre: if "Ventas" is in the hidden list, that row starts
                        // unchecked.
                        row["Activo"] = !ocultosPersonales.Contains(row["RPeNombre"].ToString());
                    }
                    // Accept is enabled only once the personal reports and their Activo column are
                    // in place.
                    BaseModal.BtnAceptar.IsEnabled = true;
                }
                );
        }

        private void CargarReportes(string directorio, DataTable dataTable, List<string> ocultos)
        {
            // Obtener los archivos en el directorio
            if (!Directory.Exists(directorio))
            {
                // A missing directory throws out of the load handler, so no list is bound after
                // that point.
                throw new DirectoryNotFoundException("El directorio " + directorio + " no existe.");
            }
            var files = Directory.GetFiles(directorio, "*.frx");
            foreach (var file in files)
            {
                var display = Path.GetFileNameWithoutExtension(file);
                // Matching uses the name without extension: "Factura.frx" is hidden when the list
                // holds "Factura".
                var selec = !ocultos.Contains(display);

                var row = dataTable.NewRow();
                row["Display"] = display;
                row["Value"] = file;
                row["Activo"] = selec;
                dataTable.Rows.Add(row);
            }
        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {

            {
                List<string> ocultosGenerales = new List<string>();
                // obtener los ocultos de la tabla
                foreach (DataRow file in dtListGenerales.Rows)
                {
                    // Every row here got Activo from CargarReportes, so the cast to bool has a
                    // value to read.
                    if (!(bool)file["Activo"])
                    {
                        ocultosGenerales.Add(file["Display"].ToString());
                    }
                }
                mPreImpresion.SetGeneralesOcultos(ocultosGenerales);
            }
            {
                List<string> ocultosPersonales = new List<string>();
                // obtener los ocultos de la tabla
                foreach (DataRow file in dtListPersonalizados.Rows)
                {
                    if (!(bool)file["Activo"])
                    {
                        // Personal reports are saved by RPeNombre, the same key used to mark them
                        // when loading.
                        ocultosPersonales.Add(file["RPeNombre"].ToString());
                    }
                }
                mPreImpresion.SetPersonalesOcultos(ocultosPersonales);
            }
            // Runs only after both hidden lists are stored, and the base call that closes the
            // modal comes last.
            NotificarDatosGuardados(1, new List<string>() { "Config" }, true);
            DbCore.Privilegios.Inicia();
            base.Aceptar_Click(sender, e);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }
    }
}
