/*
 * Lists a student's record transfers and starts new ones from a WPF listing screen. On load it
 * adds a "Nuevo traslado" toolbar button, fills the section and user combos, and sets a one-month
 * date range. It then runs the first search through LanzaEnOtroHilo. The new-transfer handler
 * checks the selected student's row field by field, calls TrasladoDet.Abre, writes the returned
 * base64 PDF to a temp file, shows it, deletes it, and refreshes the grid through Buscar_Click.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Alumnos
{
    public partial class Traslado : Controles.BaseListado
    {
        public Traslado()
        {
            this.InitializeComponent();
            Tabla = "Clientes";

            ConBtnSoloFiltro();

            conBtnSalir = true;
        }

        protected override async Task OnLoaded()
        {
            Botonera1.AddBoton("Nuevo traslado", MahApps.Metro.IconPacks.PackIconModernKind.NavigateLeave, Nuevo_Registro_ClickAsync);


            await base.OnLoaded();

            // Automatic searching stays off while the filter is being set up, and is switched back
            // on inside the deferred block just before its explicit search.
            ConAutoBusqueda = false;
            // Binds the filter controls to the first row of dtFiltro, so dtFiltro must already
            // hold a row here; Buscar_Click later reads the same values through drFiltro.
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

            ComboUtils.CargaComboAsync(this.ComboUsuario, DbCore.getComboUsuariosAsync(true, false, false, true, false), null, true, null, true);
            ComboUtils.CargaComboAsync(this.ComboSeccion, DbCore.getComboSeccionesAsync(true, true, true), null, true, null, true);

            LanzaEnOtroHilo((b, c) =>
            {
                GDesdeHasta1.Desde = Ahora.Today.AddMonths(-1);
                GDesdeHasta1.Hasta = Ahora.Today;
                ConAutoBusqueda = true;
                Buscar_Click(null, null);
            });

            ComboSeccion.SelectedValue = DbCore.SecIdSeleccionada;
            Filtro.drFiltro["Todos"] = false;

            ComprobarSeleccion();
        }

        protected override async void Nuevo_Registro_ClickAsync(object sender, RoutedEventArgs e)
        {
            // The AUES check for the current section runs before the student is loaded, so a
            // misconfigured section stops the flow with a notice.
            if (!DbCore.CheckAUES(DbCore.SecIdSeleccionada))
            {
                await Alertas.Aviso("No tiene configurado AUES correctamente. Contacte con soporte.");
                return;
            }
            
            DataTable dtClientes = DbCore.getTableNoAsync("Clientes", DbCore.IdSeleccionado);
            if (dtClientes.Rows.Count == 0)
            {
                SinSeleccion();
                return;
            }

            DataRow drClientes = dtClientes.Rows[0];
            // The transfer only proceeds when the student's section equals the section currently
            // selected.
            if ((Guid)drClientes["CliSecId"] != DbCore.SecIdSeleccionada)
            {
                await Alertas.Aviso("La sección del alumno no corresponde con la sección actual.\n\nDebe entrar en la sección del alumno para realizar el traslado.");
                return;
            }

            if (drClientes["CliDni"] == DBNull.Value || drClientes["CliDni"].ToString() == string.Empty)
            {
                await Alertas.Aviso("Falta el DNI del Alumno");
                return;
            }

            // The DNI must be exactly nine characters; an eight-character value is rejected here
            // even though it passed the empty check above.
            if (drClientes["CliDni"].ToString().Length != 9)
            {
                await Alertas.Aviso("La longitud del DNI del Alumno debe ser 9 caracteres");
                return;
            }

            // The postcode must be present, five characters long and accepted by Fun.EsNumero
            // before it is looked up with DbCore.CheckCP below.
            if (drClientes["CliCodPos"] == DBNull.Value || drClientes["CliCodPos"].ToString() == string.Empty || 
                drClientes["CliCodPos"].ToString().Length != 5 || !Fun.EsNumero(drClientes["CliCodPos"].ToString()))
            {
                await Alertas.Aviso("Falta el código postal del Alumno o es incorrecto");
                return;
            }

            if (!DbCore.CheckCP(drClientes["CliCodPos"].ToString()))
            {
                await Alertas.Aviso("Código postal del Alumno incorrecto");
                return;
            }

            if (drClientes["CliFNaci"] == DBNull.Value || drClientes["CliFNaci"].ToString() == string.Empty)
            {
                await Alertas.Aviso("Falta la fecha de nacimiento del Alumno");
                return;
            }
            if (drClientes["CliPerId"] == DBNull.Value || drClientes["CliPerId"].ToString() == string.Empty)
            {
                await Alertas.Aviso("Falta el permiso del Alumno");
                return;
            }

            // A null result ends the handler silently, while the literal "Error" is treated as a
            // transfer with no PDF receipt; any other value is decoded as base64.
            string base64 = TrasladoDet.Abre(DbCore.IdSeleccionado);
            if (base64 == null) { return; }
            if (base64 == "Error")
            {
                await Alertas.Aviso("Revise que el Traslado de Expediente se ha realizado correctamente, no se ha devuelto el justificante en PDF desde DGT");
                return;
            }

            byte[] bZipTemario = System.Convert.FromBase64String(base64);
            // The name joins the DNI with the current time as ddMMyyyyHHmmss, so transfers made in
            // different seconds get different files; no extension is added.
            string pathTemp = Path.GetTempPath() + "Justificante_Traslado_Expediente_" + drClientes["CliDni"].ToString() + DateTime.Now.ToString("ddMMyyyyHHmmss");
            File.WriteAllBytes(pathTemp, bZipTemario);

            if (File.Exists(pathTemp))
            {
                ModalWeb.Abre("Justificante de Traslado Expediente", pathTemp, "");
                Alertas.Toast("Solicitud y cita realizada correctamente.\nEl justificante en PDF del Traslado de Expediente ha sido guardado en Ficha del alumno >> Documentos.", ToastTipos.Success);
            }
            else
            {
                await Alertas.Aviso("Revise que el Traslado de Expediente se ha realizado correctamente, no se ha devuelto el justificante en PDF desde DGT");
                return;
            }

            try
            {
                // If the temp file cannot be deleted, the handler returns before refreshing the
                // grid.
                File.Delete(pathTemp);
            }
            catch { return; }

            Buscar_Click(null, null);
            DataGridIr(DataGridTraslados);
        }

        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            if (this.Filtro == null || this.Filtro.dtFiltro == null) return;

            DataRow dr = this.Filtro.drFiltro;
            this.FiltroTexto = this.Filtro.FiltroTexto;
            Boolean todos = true;
            if (Filtro.drFiltro["Todos"] != DBNull.Value)
            {
                todos = (Boolean)Filtro.drFiltro["Todos"];
            }

            // An invalid date range stops the search before any query is sent.
            if (!GDesdeHasta1.Validate(false)) return;

            DataTable dt;
            if (!todos)
            {
                dt = await DbCore.GetClienteTraslados((DateTime)dr["Desde"], (DateTime)dr["Hasta"], dr["SecId"], dr["UsuId"], DbCore.IdSeleccionado);
            }
            else
            {
                dt = await DbCore.GetClienteTraslados((DateTime)dr["Desde"], (DateTime)dr["Hasta"], dr["SecId"], dr["UsuId"], null);
            }

            DataGridTraslados.DataContext = dt.DefaultView;

            DataGridIr(DataGridTraslados);
        }

    }
}
