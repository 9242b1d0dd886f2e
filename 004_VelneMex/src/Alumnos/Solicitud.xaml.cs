using DevComponents.WPF.Controls;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using static TorleLio.Fun;

namespace VelneMex.Alumnos
{
	/// <summary>
	/// Lógica de interacción para Solicitud.xaml
	/// </summary>
	public partial class Solicitud : BaseListado
    {
        public Solicitud()
        {
            InitializeComponent();
            Tabla = "Clientes";
            ConBtnSoloFiltro();
            
            conBtnSalir = true;
        }
		//------------------------------------------------------------
		/// <summary>
		/// Carga inicial.
		/// </summary>
		protected override async Task OnLoaded()
		{
            // Added before base.OnLoaded runs.
            Botonera1.AddBoton("Nueva solicitud", MahApps.Metro.IconPacks.PackIconModernKind.Add, Nuevo_Registro_ClickAsync);
			await base.OnLoaded();
            
            // Auto-search is off while the filter values are set here. The callback below turns it
            // back on just before its explicit search.
            ConAutoBusqueda = false;
			Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

			ComboUtils.CargaComboAsync(ComboUsuario, DbCore.getComboUsuariosAsync(true, false, false, true, false));
            ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true,true,true));

			LanzaEnOtroHilo((b, c) =>
            {
                // The initial range runs from one month ago up to today.
                GDesdeHasta1.Desde = Ahora.Today.AddMonths(-1);
                GDesdeHasta1.Hasta = Ahora.Today;
                ConAutoBusqueda = true;
                Buscar_Click(null, null);
            });

            ComboSeccion.SelectedValue = DbCore.SecIdSeleccionada;
            Filtro.drFiltro["Todos"] = false;
			ComprobarSeleccion();

		}
		//---------------------------------------------------
		/// <summary>
		/// Nuevo registro
		/// </summary>
		protected override async void Nuevo_Registro_ClickAsync(object sender, RoutedEventArgs e)
        {
            // The checks below run in order, and the first failing one shows its warning and
            // stops.
            if (!DbCore.CheckAUES(DbCore.SecIdSeleccionada))
            {
				await Alertas.Aviso("No tiene configurado AUES correctamente. Contacte con soporte.");
                return;
            }
            //---------------
            DataTable dt = DbCore.getTableNoAsync("Clientes", DbCore.IdSeleccionado);
            // No row means no valid client is selected.
            if (dt.Rows.Count == 0)
            {
                SinSeleccion();
                return;
            }
            //----- cliente------------
            DataRow dr = dt.Rows[0];
            // The client must belong to the section currently entered.
            if ((Guid)dr["CliSecId"] != DbCore.SecIdSeleccionada)
            {
				await Alertas.Aviso("La sección del alumno no corresponde con la sección actual.\n\nDebe entrar en la sección del alumno para realizar la solicitud.");
				return;
            }
			//----
			if (dr["CliDni"] == DBNull.Value || dr["CliDni"].ToString() == string.Empty)
			{
				await Alertas.Aviso("Falta el DNI del Alumno");
				return;
			}

			// An empty DNI is caught above, so this requires exactly 9 characters.
			if (dr["CliDni"].ToString().Length != 9)
			{
				await Alertas.Aviso("La longitud del DNI del Alumno debe ser 9 caracteres");
				return;
			}
			//----
			if (dr["CliCodPos"] == DBNull.Value || dr["CliCodPos"].ToString() == string.Empty || dr["CliCodPos"].ToString().Length != 5 && !Fun.EsNumero(dr["CliCodPos"].ToString()))
			{
				await Alertas.Aviso("Falta el código postal del Alumno o es incorrecto");
				return;
			}

			// This runs after the local format check and validates the postal code through DbCore.
			if (!DbCore.CheckCP(dr["CliCodPos"].ToString()))
			{
				await Alertas.Aviso("Código postal del Alumno incorrecto");
				return;
			}
			//----------- datos obligatorios
			if (dr["CliFNaci"] == DBNull.Value || dr["CliFNaci"].ToString() == string.Empty)
			{
				await Alertas.Aviso("Falta la fecha de nacimiento del Alumno");
				return;
			}
			//-----------

			if (dr["CliPerId"] == DBNull.Value || dr["CliPerId"].ToString() == string.Empty)
			{
				await Alertas.Aviso("Falta el permiso del Alumno");
				return;
			}
            //-----------
            DataTable dtDocum = new()
            {
                TableName= "_SolDocumentos"
            };

			// Documents are read from Path.Combine(DirDocs, "Clientes " + the selected client's
			// Guid).
			string DirBase = DbCore.DirDocs;
            string dir_sub = "Clientes " + DbCore.IdSeleccionado.ToString();
			string DirDoc = System.IO.Path.Combine(DirBase, dir_sub);

			dtDocum.Columns.Add("Display", typeof(string));
			dtDocum.Columns.Add("Value", typeof(string));

            int grandes = 0;
            
			if (System.IO.Directory.Exists(DirDoc))
            {
                // The search includes subfolders. The extension is lower-cased before matching, so
                // ".PDF" or ".JPG" also qualify.
                foreach (var file in System.IO.Directory.GetFiles(DirDoc, "*.*", System.IO.SearchOption.AllDirectories)
                    .Where(file => new[] { ".pdf", ".jpg", ".jpeg", ".png" }
                .Contains(System.IO.Path.GetExtension(file).ToLower())).ToList())
				{
					// Hidden files are skipped entirely and don't count towards grandes.
					if (FileIsHidden(file))
						continue;
                    //------
				    System.IO.FileInfo fi = new System.IO.FileInfo(file);
					// Files of 2 MB or more are counted in grandes and left out of the list.
					if (ConvertBytesToMegabytes(fi.Length) >= 2)
					{
                        grandes++;
						continue;
					}
					//-------------------
					_ = dtDocum.Rows.Add(new object[] { System.IO.Path.GetFileName(file), file });
                }
			}
			// This separates "all files were too big" from "no files at all". If some files fit,
			// the oversized ones are dropped without a warning.
			if (dtDocum.Rows.Count == 0 && grandes > 0)
			{
				await Alertas.Aviso("Revise Ficha del alumno >> Documentos. Los documentos superan el tamaño máximo permitido.\n\nTipos Documentos: pdf, jpg, jpeg, png.\nTamaño Archivo Máximo: 2MB");
                return;
			}
			if (dtDocum.Rows.Count == 0)
			{
				await Alertas.Aviso("Revise Ficha del alumno >> Documentos. No existen los necesarios para completar la solicitud.\n\nTipos Documentos: pdf, jpg, jpeg, png.\nTamaño Archivo Máximo: 2MB");
                return;
			}
			//-----------
			string pdf = SolicitudDet.Abre(DbCore.IdSeleccionado, dtDocum);
            if (pdf == null)
                return;

			if (pdf == "Error")
			{
				await Alertas.Aviso("Revise que la Solicitud se ha realizado correctamente, no se ha devuelto el justificante en PDF desde DGT");
				return;
			}

			// Convert.FromBase64String throws FormatException for text that isn't valid Base64.
			byte[] pdfBytes = Convert.FromBase64String(pdf);
			// The name is the prefix, the DNI and a 14-digit ddMMyyyyHHmmss timestamp, with no
			// file extension.
			string pathFile = System.IO.Path.GetTempPath() + "Justificante_Prueba_Aptitud_" + dr["CliDni"].ToString() + DateTime.Now.ToString("ddMMyyyyHHmmss");

			System.IO.File.WriteAllBytes(pathFile, pdfBytes);
			if (System.IO.File.Exists(pathFile))
			{
				// The receipt is shown from the temp file before that file is deleted below.
				ModalWeb.Abre("Justificante de solicitud DGT", pathFile);
				Alertas.Toast("Solicitud y cita realizada correctamente.\nEl justificante en PDF de la solicitud ha sido guardado en Ficha del alumno >> Documentos.", ToastTipos.Success, true);
			}
			else
			{
				await Alertas.Aviso("Revise que la Solicitud se ha realizado correctamente, no se ha devuelto el justificante en PDF desde DGT");
				return;
			}

            try
            {
                // If deletion throws, the method returns before refreshing the grid.
                System.IO.File.Delete(pathFile);
            }
            catch { return; }
            //---
            Buscar_Click(null, null);
            // Reloads and repositions the grid so the new request can appear.
            DataGridIr(DataGridSolitudes, -1);
        }
		//------------------------------------------------------------
		/// <summary>
		/// Busca en la base de datos.
		/// </summary>
		protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            // Guards calls made before the filter exists, such as early auto-search triggers.
            if (Filtro == null || Filtro.dtFiltro == null)
                return;

			DataRow dr = Filtro.drFiltro;

            FiltroTexto = Filtro.FiltroTexto;

			bool? Todos = true;

			if (Filtro.drFiltro["Todos"] != DBNull.Value)
				Todos = (bool)Filtro.drFiltro["Todos"];

			// An invalid date range stops the search without querying.
			if (!GDesdeHasta1.Validate(false))
                return;
            //------------
            DataTable Tabla;
            // Passing DbCore.IdSeleccionado limits results to the selected client, and null
            // returns requests for all clients.
            if (!(bool)Todos)
			{
				Tabla = await DbCore.GetClienteSolicitudes((DateTime)dr["Desde"], (DateTime)dr["Hasta"], dr["SecId"], dr["UsuId"], DbCore.IdSeleccionado);
			}
			else
			{
				Tabla = await DbCore.GetClienteSolicitudes((DateTime)dr["Desde"], (DateTime)dr["Hasta"], dr["SecId"], dr["UsuId"], null);
			}
			//----------
			DataGridSolitudes.DataContext = Tabla.DefaultView;
			// Positions the grid after the new view is bound.
			DataGridIr(DataGridSolitudes);
		}
	}
}
