/*
 * Shows and manages the files stored in a local folder for the record selected in
 * DbCore.IdSeleccionado, merging each file with the metadata the file server holds for it, and
 * lets the user import, create from templates, rename, delete or open them. Image files can also
 * be rotated, cropped, greyscaled and zoomed through a CurrentImageHandler, then saved back and
 * uploaded. Each action that changes a file first works on the local copy, then uploads, renames
 * or deletes the server copy and sends "at syncfs". Most of those server calls run through
 * LanzaEnOtroHilo, while import awaits them. The static DocTabla and DocNombre must be set before
 * the screen loads and are cleared when it unloads. Any change sets Actualizar, which triggers a
 * full document sync on unload.
 */
using TorleLio;
using Dal.Encryption;
using MahApps.Metro.IconPacks;
using VelneMex.Comun.ImageFuntions;
using VelneMex.Controles;
using VelneMex.Enviar;
using VelneMex.Fotos;
using VelneMex.Impresion;
using VelneMex.Inicio;
using VelneMexClasses;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Image = System.Windows.Controls.Image;

namespace VelneMex.Documentos
{
    /// <summary>
    /// Lógica de interacción para DetDocumentos.xaml
    /// </summary>
    public partial class DetDocumentos : BaseListado
    {
        #region VariablesPublicas

        /// <summary>
        /// Origin name used in every folder and server path; wherever it is empty, the paths use
        /// "Clientes" instead. It is static, so all instances share it, and it is reset on unload.
        /// </summary>
        public static string DocTabla = string.Empty;

        /// <summary>
        /// Empty means "no separate name set", which makes the DocNombre getter fall back to
        /// DocTabla.
        /// </summary>
        private static string _DocNombre = string.Empty;

        //Devuelvo la tabla que va a guardar el documento
        //Ej. Alumnos, se guardara en la carpeta AlumnosID
        public static string DocNombre
        {
            // Example: with DocTabla "Usuarios" and nothing assigned to DocNombre, this returns
            // "Usuarios". Once a non-empty value is assigned, that value wins.
            get
            {
                if (_DocNombre != string.Empty)
                {
                    return _DocNombre;
                }
                else
                {
                    return DocTabla;
                }
            }
            // Assigning string.Empty restores the fallback to DocTabla, which is what the Unloaded
            // handler does.
            set => _DocNombre = value;
        }
        /// <summary>
        /// Server-side metadata for one file: its document id and the two visibility flags.
        /// CargaFicheros builds these from the server rows and keys them by file name.
        /// </summary>
        private class DocFS
        {
            public bool DocAlumno { get; set; }
            public bool DocProfesor { get; set; }
            public Guid DocId { get; set; }

            public DocFS(Guid docId, bool docAlumno, bool docProfesor)
            {
                DocId = docId;
                DocAlumno = docAlumno;
                DocProfesor = docProfesor;
            }
        }
        #endregion VariablesPublicas

        #region Variables

        /// <summary>
        /// Set by every action that changes a file or may let the user change one outside the app
        /// (opening, exploring, importing, editing, deleting). When it is true at unload, a full FS
        /// document sync runs. BtnRefrescar clears it after syncing.
        /// </summary>
        private bool Actualizar = false;

        /// <summary>
        /// Static hook that other code can raise to reload this screen's list. The constructor
        /// assigns it, so the most recently constructed instance wins, and unload sets it back to
        /// null.
        /// </summary>
        public static EventHandler RefrescaFicheros = null;

        /// <summary>
        /// Zoom step counter starting at -5. Zoom-in is refused once it reaches 0, so the image can
        /// grow at most five steps past its starting scale; zoom-out has no limit. Example: five
        /// zoom-ins take it from -5 to 0, a sixth is ignored, and one zoom-out (-1) allows one
        /// more.
        /// </summary>
        int izoom = -5;

        /// <summary>
        /// Holds the bitmap currently shown and the file, rotation, crop and greyscale handlers
        /// that act on it. Edits stay in memory until BtnSave_ClickAsync writes them.
        /// </summary>
        private readonly CurrentImageHandler currImgHandler;

        /// <summary>
        /// Crop state: _felCur is non-null exactly while a crop rectangle is on screen, and _clp is
        /// the adorner that holds that rectangle.
        /// </summary>
        private CroppingAdorner _clp;
        private FrameworkElement _felCur;
        /// <summary>
        /// Size of the bitmap last painted, as BitmapImage reports it. It is refreshed on every
        /// paint, so after a 90° rotation the width and height swap. The save code uses it to map
        /// the on-screen crop rectangle back to bitmap coordinates.
        /// </summary>
        private double ImageH;
        private double ImageW;

        #endregion Variables

        #region Procedimientos Iniciales

        /// <summary>
        /// Configures the base listing for the "Documentos" table, wires cleanup on unload and
        /// points the static refresh hook at this instance.
        /// </summary>
        public DetDocumentos()
        {
            InitializeComponent();
            Tabla = "Documentos";
            conBtnDefecto = false;
            conBtnOrden = false;
            conBtnNuevo = false;
            conBtnBaja = false;
            conBtnSalir = true;

            this.Unloaded += DetDocumentos_Unloaded;

            RefrescaFicheros = (b, c) =>
            {
                CargaFicheros();
            };

            currImgHandler = new CurrentImageHandler();
        }

        /// <summary>
        /// Clears the statics so the next opening of the screen does not inherit this origin or
        /// name.
        /// </summary>
        private void DetDocumentos_Unloaded(object sender, RoutedEventArgs e)
        {
            DocTabla = string.Empty;
            DocNombre = string.Empty;
            RefrescaFicheros = null;
            // Only when something changed does it launch a full document sync in the background,
            // after the screen has gone.
            if (Actualizar)
            {
                Controles.Base.LanzaEnOtroHilo(50, false, async (b, c) => {
                    await MainWindow.Current.ActualizaFSDocumentos(true);
                });
            }
        }

        /// <summary>
        /// Without a selected record it only reports SinSeleccion. Otherwise it sets up the title
        /// controls, loads the title values, runs the base load and attaches the send action, and
        /// finally loads the file list in the background.
        /// </summary>
        protected override async Task OnLoaded()
        {
            if (DbCore.IdSeleccionado == Guid.Empty)
            {
                SinSeleccion();
                return;
            }

            // "Clientes" shows TituloSelAlu and hides TituloSel1; every other origin does the
            // reverse.
            if (DocTabla != "Clientes")
            {
                TituloSelAlu.Visibility = Visibility.Collapsed;
            }
            else
            {
                TituloSel1.Visibility = Visibility.Collapsed;
            }

            if (DocTabla == "Usuarios")
            {
                TituloSel1.Margin = new Thickness(5, 5, 125, 5);
            }
     
            // Reads the title values from DbCore.getDocTablas before the base load runs.
            await CargaValores();

            await base.OnLoaded();

            if (DocTabla == "Clientes")
            {
                // Only "Clientes" and "Usuarios" get a send action, opening PreEmisor with "Cli"
                // or "Usu".
                SetEventoEnviar(new EventHandler((b, t) =>PreEmisor.Abre("Cli")));
            }
            if (DocTabla == "Usuarios")
            {
                SetEventoEnviar(new EventHandler((b, t) => PreEmisor.Abre("Usu")));
            }
            
            // The file list loads through LanzaEnOtroHilo, so the screen appears before the folder
            // is read.
            Controles.Base.LanzaEnOtroHilo(200, new EventHandler((b, t) => CargaFicheros()));
        }

        protected override void CargarBotonesInicio()
        {
            Botonera1.AddBoton("Nuevo", PackIconModernKind.Add, Nuevo_Registro_ClickAsync);
            Botonera1.AddBoton("Abrir", PackIconEntypoKind.New, BtnAbrir_Click);
            Botonera1.AddBoton("Eliminar", PackIconModernKind.Delete, Baja_Click);
        }

        /// <summary>
        /// The second toolbar's image-editing buttons have empty captions and show only their
        /// icons.
        /// </summary>
        protected override void CargarBotones()
        {
            Botonera1.AddBoton("Importar (Máx. 2MB)", PackIconMaterialKind.FileMove, BtnImportar_Click);
            Botonera1.AddBoton("Renombrar", PackIconModernKind.Property, BtnEditar_Click);
            Botonera1.AddBoton("Explorador|de archivos", PackIconOcticonsKind.FileDirectory, BtnExplorar_Click);
            Botonera1.AddBoton("Actualizar", PackIconOcticonsKind.Sync, BtnRefrescar_Click);

            Botonera2.AddBoton("", PackIconMaterialKind.RotateLeft, BtnRotateLeft_Click);
            Botonera2.AddBoton("", PackIconMaterialKind.RotateRight, BtnRotateRight_Click);
            Botonera2.AddBoton("", PackIconMaterialKind.CropRotate, BtnCrop_Click);
            Botonera2.AddBoton("", PackIconMaterialDesignKind.Plus, BtnZoomIn_Click);
            Botonera2.AddBoton("", PackIconMaterialDesignKind.Minus, BtnZoomOut_Click);
            Botonera2.AddBoton("", PackIconMaterialKind.Grain, BtnGrey_Click);
            Botonera2.AddBoton("", PackIconFontAwesomeKind.SaveSolid, BtnSave_ClickAsync);
        }

        #endregion Procedimientos Iniciales

        #region Procedimientos Botones

        /// <summary>
        /// Import flow: pick a file, reject anything over 2 MB, confirm before replacing a
        /// same-named file, refuse a locked source, copy it into the record folder, then upload it
        /// and send "at syncfs". Only after all of that does it reload the list.
        /// </summary>
        private async void BtnImportar_Click(object sender, RoutedEventArgs e)
        {
            if (DbCore.IdSeleccionado == Guid.Empty)
            {
                SinSeleccion();
                return;
            }

            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog
            {
                DefaultExt = "*.*"
            };
           
            bool? result = dlg.ShowDialog();

            if (result == true)
            {
                FileInfo oFileInfo = new FileInfo(dlg.FileName);
                
                // The comparison is strict, so a file of exactly 2 MB by ConvertBytesToMegabytes
                // is still accepted.
                if (TorleLio.Fun.ConvertBytesToMegabytes(oFileInfo.Length) > 2)                
                {
                    await Alertas.Aviso("El fichero: " + dlg.FileName + " supera el tamaño máximo permitido.\nTamaño Archivo Máximo: 2MB");
                    return;
                }

                // The destination is the record's folder, created if missing, under the source's
                // own file name.
                string Destino = System.IO.Path.Combine(DirDoc(true), System.IO.Path.GetFileName(dlg.FileName));

                // An existing name needs an affirmative answer; any other answer abandons the
                // import before anything is copied.
                if (File.Exists(Destino))
                {
                    if (await Alertas.Pregunta("El nombre de fichero ya existe en documentos\n¿Desea sobrescribirlo?") == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                    {
                        // The existing file is replaced by the copy below, only once the source
                        // has been checked.
                    }
                    else
                    {
                        return;
                    }
                }
                try
                {
                    // Checks the source for a lock by another program before any copying or
                    // reading.
                    if (File.Exists(dlg.FileName) && Controles.Base.Fun.FileLocked(dlg.FileName))
                    {
                        await Alertas.Aviso("El fichero: " + dlg.FileName + " esta abierto por otra aplicación.\nDebe cerrarlo previamente para poder continuar.\n");
                        return;
                    }
                    // Skips the copy when the user picked a file already in the record folder. The
                    // full paths are compared case-insensitively, and File.Copy would fail when
                    // copying a file onto itself.
                    if (!string.Equals(Path.GetFullPath(dlg.FileName), Path.GetFullPath(Destino), StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(dlg.FileName, Destino, true);
                    }

                    //Enviamos fichero al FileServer
                    string fileName = Path.GetFileName(dlg.FileName);
                    // Reads the upload bytes from the source; after the copy they match the
                    // destination.
                    byte[] contents = File.ReadAllBytes(dlg.FileName);
                    string Fichero = (string.IsNullOrEmpty(DocTabla) ? "Clientes" : DocTabla) + " " + DbCore.IdSeleccionado.ToString() + @"\" + fileName;

                    try
                    {
                        // Unlike the other actions, import awaits both the upload and the sync
                        // notice before continuing.
                        await TorleLio.TelmevexFileServer.UploadFileAsync(DbCore.BBDD + "\\" + Fichero, contents, true, DbCore.BBDD, DbCore.Maquina, DbCore.AppVersion.ToString());
                        await TorleLio.BaseWS.WS.SendWSHandlerBBDDAsync("at syncfs", DbCore.BBDD);
                    }
                    catch (Exception ex)
                    {
                        //Si hay error en el envio lo registramos en Errores
                        TorleLio.Fun.RegistraError("Documento.DetDocumento.BtnImportar_Click", TorleLio.Fun.RemoveInvalidXmlChars(ex.Message) + Environment.NewLine + "No se ha podido subir el fichero: " + "\\" + DbCore.BBDD + "\\" + (string.IsNullOrEmpty(DocTabla) ? "Clientes" : DocTabla) + " " + DbCore.IdSeleccionado.ToString() + @"\" + fileName, TorleLio.Fun.RemoveInvalidXmlChars(ex.StackTrace), DbCore.BBDD, DbCore.Maquina, DbCore.AppVersion.ToString());
                        // After a failed upload the error is logged and shown, and the method
                        // returns before the list reloads and before Actualizar is set.
                        Alertas.Toast("No se ha podido guardar el documento en el servidor, intente de nuevo.", ToastTipos.Error);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Catches lock, copy and read failures; execution then falls through to reload
                    // the list.
                    await Alertas.Aviso("No se ha podido copiar el fichero, Movido: " + ex.Message, null, Controles.Alertas.Animaciones.Si, false);
                }

                CargaFicheros();

                Actualizar = true;
            }
        }

        /// <summary>
        /// Evento disparado al seleccionar un item de la lista de imagenes (Lista del Carrusel)
        /// </summary>
        private void LbFiles_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            //Si no hay item seleccionado Fin
            if (lbFiles.SelectedItem == null)
            {
                // Cleared selection, for example while the list is being rebuilt, leaves the
                // preview as it is.
                return;
            }

            //Almacenamos el valor de la selección
            FileToImageIconConverter Sel = (FileToImageIconConverter)lbFiles.SelectedItem;

            //En otro hilo
            Controles.Base.LanzaEnOtroHilo((b, t) => {
                //Manejador de imagen, con la imagen del clicado
                try
                {
                    // Loads the clicked file into the image handler and paints it. On success the
                    // preview column widens to 100*, and any exception collapses it to 0 px.
                    currImgHandler.CurrentFileHandler.Load(Sel.FilePath);

                    PaintImage();

                    //Activamos la pantalla de imagen
                    GridDoc.ColumnDefinitions[1].Width = new GridLength(100, GridUnitType.Star);
                }
                catch
                {
                    //Ocultamos la pantalla de imagen
                    GridDoc.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Pixel);
                }
            });
        }

        protected void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            // The selection is captured now and restored in the finally block, so the reload below
            // targets the same record whatever the sync leaves in IdSeleccionado.
            Guid idSel = DbCore.IdSeleccionado;

            // Pushes a full-screen waiting title; the finally block pops it even if the sync
            // throws.
            MainWindow.Current.AddNavegacion(new TituloPantallaCompleta("Actualizando documentos con el servidor..."), false);

            Controles.Base.LanzaEnOtroHilo(2000, true, async (b, c) =>
            {
                try
                {
                    await MainWindow.Current.ActualizaFSDocumentos(true);
                }
                finally
                {
                    MainWindow.Current.BackNavegacion(false);
                    DbCore.IdSeleccionado = idSel;
                }

                // Passing true also starts the upload of recent local files missing from the
                // server.
                CargaFicheros(true);

                // The sync just ran, so no further sync is needed on unload.
                Actualizar = false;
            });
        }

        protected void BtnAbrir_Click(object sender, RoutedEventArgs e)
        {
            // Reuses the double-click handler, which never reads its event arguments, so null is
            // passed for them.
            LbFiles_MouseDoubleClick(sender, null);
            Actualizar = true;
        }

        protected void BtnExplorar_Click(object sender, RoutedEventArgs e)
        {
            //Escapamos la dirección, por si tiene espacios, poniendo en medio comillas
            Ejecutar("Explorer", "\"" + DirDoc(true) + "\"");
            // Marked as changed because the user may edit files from Explorer.
            Actualizar = true;
        }

        /// <summary>
        /// Acts as a toggle: a second press removes the crop rectangle without applying it.
        /// </summary>
        protected void BtnCrop_Click(object sender, RoutedEventArgs e)
        {
            //Si ya hay item
            if (_felCur != null)
            {
                //Eliminamos el corte del fichero anterior
                RemoveCropFromCur();
                return;
            }

            AddCropToElement(Imagen);
        }

        /// <summary>
        /// Places an adorner with a starting rectangle inset by 20% on each side. Example: on a
        /// 500×300 element it sits at (100, 60) and measures 300×180.
        /// </summary>
        private void AddCropToElement(FrameworkElement fel)
        {
            if (_felCur != null)
            {
                RemoveCropFromCur();
            }

            Rect rect = new Rect()
            {
                X = fel.ActualWidth * 0.2,
                Y = fel.ActualHeight * 0.2,
                Width = fel.ActualWidth * 0.6,
                Height = fel.ActualHeight * 0.6
            };


            AdornerLayer adl = AdornerLayer.GetAdornerLayer(fel);
            _clp = new CroppingAdorner(fel, rect);
            adl.Add(_clp);
            _felCur = fel;
        }

        /// <summary>
        /// Only _felCur is cleared; _clp keeps the old adorner, but it is read only while _felCur
        /// is non-null.
        /// </summary>
        private void RemoveCropFromCur()
        {
            AdornerLayer adl = AdornerLayer.GetAdornerLayer(_felCur);
            adl.Remove(_clp);
            _felCur = null;
        }

        protected void BtnRotateRight_Click(object sender, RoutedEventArgs e)
        {
            if (lbFiles.SelectedItem == null)
            {
                return;
            }

            // Rotate90FlipNone turns the bitmap 90° clockwise.
            BtnRotate_Click(System.Drawing.RotateFlipType.Rotate90FlipNone);
        }

        protected void BtnRotateLeft_Click(object sender, RoutedEventArgs e)
        {
            if (lbFiles.SelectedItem == null)
            {
                return;
            }

            // Rotate270FlipNone turns it 270° clockwise, which is 90° counterclockwise.
            BtnRotate_Click(System.Drawing.RotateFlipType.Rotate270FlipNone);
        }

        /// <summary>
        /// Changes only the display scale, never the saved bitmap. It requires Imagen's
        /// RenderTransform to be a ScaleTransform, since the cast throws otherwise.
        /// </summary>
        private void BtnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            var a = (ScaleTransform)Imagen.RenderTransform;
            a.ScaleX /= 1.1;
            a.ScaleY /= 1.1;

            izoom--;
        }

        /// <summary>
        /// Applies any pending crop, writes the in-memory bitmap over the selected file, then
        /// uploads it in the background. If saving fails, Actualizar stays unchanged.
        /// </summary>
        private async void BtnSave_ClickAsync(object sender, RoutedEventArgs e)
        {
            if (DbCore.IdSeleccionado == Guid.Empty)
            {
                SinSeleccion();
                return;
            }

            //Si no hay item seleccionado Fin
            if (lbFiles.SelectedItem == null)
            {
                return;
            }

            //Almacenamos el valor de la selección
            FileToImageIconConverter Sel = (FileToImageIconConverter)lbFiles.SelectedItem;
            try
            {
                //Actualiza la Imagén tras un Crop
                if (_felCur != null)
                {
                    System.Windows.Rect clippingRectangle = _clp.ClippingRectangle;

                    // Ratio of displayed size to bitmap size; dividing screen coordinates by it
                    // gives bitmap pixels. Example: a 1000-pixel-wide bitmap shown 500 wide gives
                    // 0.5, so a clip left edge of 100 becomes 200.
                    var heightRatio = Imagen.ActualHeight / ImageH;
                    var widthRatio = Imagen.ActualWidth / ImageW;

                    var left = Convert.ToInt32(clippingRectangle.Left / widthRatio);
                    var top = Convert.ToInt32(clippingRectangle.Top / heightRatio);
                    var right = Convert.ToInt32(clippingRectangle.Right / widthRatio);
                    var bottom = Convert.ToInt32(clippingRectangle.Bottom / heightRatio);

                    // Passes the four edges to the crop handler, which changes the in-memory
                    // bitmap.
                    currImgHandler.CurrentCropHandler.Crop(left, top, right, bottom);

                    // The adorner is removed before repainting, because the crop now lives in the
                    // bitmap itself.
                    RemoveCropFromCur();

                    PaintImage();
                }

                //Grabamos el Fichero
                currImgHandler.CurrentFileHandler.Save(Sel.FilePath);

                //Enviamos fichero al FileServer
                string fileName = Path.GetFileName(Sel.FilePath);
                // The bytes are read synchronously, so the background upload sends exactly what
                // was just saved.
                byte[] contents = File.ReadAllBytes(Sel.FilePath);
                string Fichero = (string.IsNullOrEmpty(DocTabla) ? "Clientes" : DocTabla) + " " + DbCore.IdSeleccionado.ToString() + @"\" + fileName;

                // Upload failures are handled inside the background task and never reach the outer
                // catch below.
                Controles.Base.LanzaEnOtroHilo(100, false, async (b, c) => {
                    try
                    {
                        await TorleLio.TelmevexFileServer.UploadFileAsync(DbCore.BBDD + "\\" + Fichero, contents, true, DbCore.BBDD, DbCore.Maquina, DbCore.AppVersion.ToString());
                        await TorleLio.BaseWS.WS.SendWSHandlerBBDDAsync("at syncfs", DbCore.BBDD);
                    }
                    catch (Exception ex)
                    {
                        //Si hay error en el envio lo registramos en Errores
                        TorleLio.Fun.RegistraError("Documento.DetDocumento.BtnSave_ClickAsync", TorleLio.Fun.RemoveInvalidXmlChars(ex.Message) + Environment.NewLine + "No se ha podido subir el fichero: " + "\\" + DbCore.BBDD + "\\" + (string.IsNullOrEmpty(DocTabla) ? "Clientes" : DocTabla) + " " + DbCore.IdSeleccionado.ToString() + @"\" + fileName, TorleLio.Fun.RemoveInvalidXmlChars(ex.StackTrace), DbCore.BBDD, DbCore.Maquina, DbCore.AppVersion.ToString());
                        Alertas.Toast("No se ha podido guardar el documento en el servidor, intente de nuevo.", ToastTipos.Error);
                    }
                    
                });
            }
            catch
            {
                Alertas.Toast("No se han podido guardar los cambios, posiblemente el fichero esta abierto por otra aplicación", ToastTipos.Error);
                return;
            }

            Actualizar = true;
        }

        private void BtnRotate_Click(System.Drawing.RotateFlipType rotateFlipType)
        {
            // Rotates the in-memory bitmap only; nothing reaches disk until Save.
            currImgHandler.CurrentRotationHandler.Flip(rotateFlipType);

            PaintImage();
        }

        private void BtnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // Zoom-in stops at zero; see izoom.
            if (izoom >= 0)
            {
                return;
            }

            var a = (ScaleTransform)Imagen.RenderTransform;
            a.ScaleX *= 1.1;
            a.ScaleY *= 1.1;

            izoom++;
        }

        private void BtnGrey_Click(object sender, RoutedEventArgs e)
        {
            // Converts the in-memory bitmap to greyscale; like rotation, it is unsaved until Save.
            currImgHandler.CurrentGrayscaleHandler.SetGrayscale();
            PaintImage();
        }

        /// <summary>
        /// Builds a "_Imagenes" table of the record folder's non-hidden .jpg files, holding name,
        /// full path and JPEG bytes for each, and passes it to print preview.
        /// </summary>
        protected override void Imprimir_Click(object sender, RoutedEventArgs e)
        {
            DataSet ImpDS = new DataSet();
            DataTable tbl = new DataTable("_Imagenes");
            tbl.Columns.Add("Display", typeof(string));
            tbl.Columns.Add("Value", typeof(string));
            tbl.Columns.Add("Datos", typeof(byte[]));

            if (Directory.Exists(DirDoc()))
            {
                // With a three-letter extension the "*.jpg" pattern can also match longer
                // extensions that start with "jpg", but it never matches ".jpeg".
                foreach (string sFile in Directory.GetFiles(DirDoc(), "*.jpg"))
                {
                    if (!FileIsHidden(sFile))
                    {
                        tbl.Rows.Add(Path.GetFileName(sFile), sFile, VelneMex.Comun.ImageFuntions.FunImage.Image2Bytes(System.Drawing.Image.FromFile(sFile), System.Drawing.Imaging.ImageFormat.Jpeg));
                    }
                }
            }

            ImpDS.Tables.Add(tbl);

            // The report is always opened as "Documentos"/"Clientes", whatever DocTabla is.
            PreImpresion.Abre("Documentos", "Clientes", ImpDS, "");
        }

        /// <summary>
        /// Creates a new document from a template: the user picks a template, names the copy, and
        /// the copy is placed in the record folder, uploaded in the background and opened in its
        /// default program.
        /// </summary>
        protected override void Nuevo_Registro_ClickAsync(object sender, RoutedEventArgs e)
        {
            if (DbCore.IdSeleccionado == Guid.Empty)
            {
                SinSeleccion();
                return;
            }

            // Path.Combine with a single argument returns it unchanged, so the templates live
            // directly in DbCore.DirDocs.
            var DocsNuevos = System.IO.Path.Combine(Controles.Base.DbCore.DirDocs);

            CopiaTemplates(DocsNuevos);

            System.Data.DataTable Plantillas = new System.Data.DataTable("Combo");
            Plantillas.Columns.Add("Display", typeof(string));
            Plantillas.Columns.Add("Value", typeof(string));

            // Every non-hidden file in that folder is offered, shown by name with the full path as
            // its value.
            foreach (var file in Directory.GetFiles(DocsNuevos, "*.*"))
            {
                if (!FileIsHidden(file))
                {
                    System.Data.DataRow f = Plantillas.NewRow();
                    f["Display"] = System.IO.Path.GetFileName(file);
                    f["Value"] = file;
                    Plantillas.Rows.Add(f);
                }
            }

            object Elegida;

            Elegida = ModalCombo.Abre("Nuevo documento", Plantillas);
            // A null return means the user cancelled the template choice.
            if (Elegida == null)
            {
                return;
            }

            object Nombre;

            // Repeats until the name is free in the record folder or the user cancels. The
            // suggestion is the template name plus "_" and today's date as year, month and day
            // digits, and the template's extension is appended to whatever is typed.
            do
            {
                Nombre = ModalTexto.Abre(Path.GetFileNameWithoutExtension(Elegida.ToString()) + "_" + Ahora.Today.ToString("yyyMMdd"), "Documento", "Nombre");

                if (Nombre == null)
                {
                    return;
                }
                Nombre = Nombre + System.IO.Path.GetExtension(Elegida.ToString());

                if (!System.IO.File.Exists(System.IO.Path.Combine(DirDoc(true), Nombre.ToString())))
                {
                    break;
                }

                Alertas.Toast("Nombre ya existe, elija otro", ToastTipos.Info);

            } while (true);

            string Destino = System.IO.Path.Combine(DirDoc(true), Nombre.ToString());

            // Copies without overwrite, which the loop above guarantees is safe to do.
            System.IO.File.Copy(Elegida.ToString(), Destino);

            string fileName = Path.GetFileName(Destino);
            byte[] contents = File.ReadAllBytes(Destino);
            string Fichero = (string.IsNullOrEmpty(DocTabla) ? "Clientes" : DocTabla) + " " + DbCore.IdSeleccionado.ToString() + @"\" + fileName;

            Controles.Base.LanzaEnOtroHilo(100, false, async (b, c) => {
                try
                {
                    await TorleLio.TelmevexFileServer.UploadFileAsync(DbCore.BBDD + "\\" + Fichero, contents, true, DbCore.BBDD, DbCore.Maquina, DbCore.AppVersion.ToString());
                    await TorleLio.BaseWS.WS.SendWSHandlerBBDDAsync("at syncfs", DbCore.BBDD);
                }
                catch (Exception ex)
                {
                    //Si hay error en el envio lo registramos en Errores
                    TorleLio.Fun.RegistraError("Documento.DetDocumento.Nuevo_Registro_ClickAsync", TorleLio.Fun.RemoveInvalidXmlChars(ex.Message) + Environment.NewLine + "No se ha podido subir el fichero: " + "\\" + DbCore.BBDD + "\\" + (string.IsNullOrEmpty(DocTabla) ? "Clientes" : DocTabla) + " " + DbCore.IdSeleccionado.ToString() + @"\" + fileName, TorleLio.Fun.RemoveInvalidXmlChars(ex.StackTrace), DbCore.BBDD, DbCore.Maquina, DbCore.AppVersion.ToString());
                    Alertas.Toast("No se ha podido guardar el documento en el servidor, intente de nuevo.", ToastTipos.Error);
                }
                
            });

            Ejecutar(Destino, "");

            CargaFicheros();

            Actualizar = true;
        }

        /// <summary>
        /// Makes sure the template folder exists, then fills it from "Documentos nuevos" under
        /// BaseFrx.DirReportes. Only files not already present are copied, so existing copies there
        /// are never replaced.
        /// </summary>
        private void CopiaTemplates(string DocsNuevos)
        {
            Directory.CreateDirectory(DocsNuevos);

            foreach (var file in Directory.GetFiles(System.IO.Path.Combine(BaseFrx.DirReportes, "Documentos nuevos"), "*.*"))
            {
                var DestinoVelneMexS = System.IO.Path.Combine(DocsNuevos, System.IO.Path.GetFileName(file));

                if (!System.IO.File.Exists(DestinoVelneMexS))
                {
                    System.IO.File.Copy(file, DestinoVelneMexS);
                }
            }

            Actualizar = true;
        }

        /// <summary>
        /// Modificacion nombre fichero
        /// </summary>
        protected override async void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (DbCore.IdSeleccionado == Guid.Empty)
            {
                SinSeleccion();
                return;
            }

            //Si no hay item seleccionado Fin
            if (lbFiles.SelectedItem == null)
            {
                return;
            }

            //Almacenamos el valor de la fila seleccionada
            FileToImageIconConverter Sel = (FileToImageIconConverter)lbFiles.SelectedItem;            

            object Nombre;

            // The user types the name without its extension; a null return means cancel.
            Nombre = ModalTexto.Abre(Path.GetFileNameWithoutExtension(Path.GetFileName(Sel.FilePath)), "Documento", "Nombre");

            if (Nombre != null)
            {
                Nombre = Nombre + Path.GetExtension(Sel.FilePath);

                try
                {
                    // File.Move throws if the new name already exists or the file is locked;
                    // either case goes to the catch.
                    File.Move(Sel.FilePath, Path.Combine(Path.GetDirectoryName(Sel.FilePath), Nombre.ToString()));

                    //Actualizamos nombre en FS
                    string Old = (string.IsNullOrEmpty(DocTabla) ? "Clientes" : DocTabla) + " " + DbCore.IdSeleccionado.ToString() + @"\" + Path.GetFileName(Sel.FilePath);
                    // Old and new server keys follow the "<origin> <record id>\<name>" form and
                    // are encrypted with the DbCore.BBDD prefix for RenameFileAsync.
                    string New = (string.IsNullOrEmpty(DocTabla) ? "Clientes" : DocTabla) + " " + DbCore.IdSeleccionado.ToString() + @"\" + Nombre.ToString();

                    Controles.Base.LanzaEnOtroHilo(100, false, async (b, c) => {
                        await BaseFS.FS.RenameFileAsync(Encryption.EncryptData(VelneMex.Controles.Base.DbCore.BBDD + "\\" + Old), Encryption.EncryptData(VelneMex.Controles.Base.DbCore.BBDD + "\\" + New), true);
                        await TorleLio.BaseWS.WS.SendWSHandlerBBDDAsync("at syncfs", DbCore.BBDD);
                    });

                    CargaFicheros();
                }
                catch
                {
                    Alertas.Toast("No se ha podido renombrar, posiblemente el fichero esta abierto por otra aplicación", ToastTipos.Error);
                }
                // Set whether or not the rename succeeded, since it sits outside the try.
                Actualizar = true;
            }
        }

        /// <summary>
        /// Deletes the selected file after confirmation. The server delete is queued first; the
        /// method then waits for the local file to be released and deletes it.
        /// </summary>
        protected override async void Baja_Click(object sender, RoutedEventArgs e)
        {
            if (DbCore.IdSeleccionado == Guid.Empty)
            {
                SinSeleccion();
                return;
            }

            //Si no hay item seleccionado Fin
            if (lbFiles.SelectedItem == null)
            {
                return;
            }

            //Almacenamos el valor de la selección
            FileToImageIconConverter Sel = (FileToImageIconConverter)lbFiles.SelectedItem;            

            //Preguntamos si está seguro de borrar y si pasa la prueba borramos
            if (await Alertas.Pregunta("¿Está seguro de borrar el fichero? Esta acción es irreversible") == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
            {
                try
                {
                    //Borramos en el FS
                    string Fichero = (string.IsNullOrEmpty(DocTabla) ? "Clientes" : DocTabla) + " " + DbCore.IdSeleccionado.ToString() + @"\" + Path.GetFileName(Sel.FileName);

                    Controles.Base.LanzaEnOtroHilo(100, false, async (b, c) => {
                        await BaseFS.FS.DeleteFileAsync(Encryption.EncryptData(VelneMex.Controles.Base.DbCore.BBDD + "\\" + Fichero), true);
                        await TorleLio.BaseWS.WS.SendWSHandlerBBDDAsync("at syncfs", DbCore.BBDD);
                    });

                    // Polls for up to about five seconds; if the file is still locked afterwards,
                    // File.Delete throws and the user gets the error toast.
                    WaitForUnlock(Sel.FilePath, 5);

                    File.Delete(Sel.FilePath);
                }
                catch
                {
                    Alertas.Toast("No se ha podido borrar, posiblemente el fichero esta abierto por otra aplicación", ToastTipos.Error);
                    return;
                }

                CargaFicheros();

                Actualizar = true;
            }
        }
        #endregion Procedimientos Botones

        #region Procedimientos Publicos

        /// <summary>
        /// Builds DirDocs\"&lt;origin&gt; &lt;record id&gt;" from the current statics, for example
        /// DirDocs\"Clientes &lt;id&gt;" when DocTabla is empty. Pass true to create the folder.
        /// </summary>
        public static string DirDoc(bool CrearDir = false)
        {
            string MiDir = System.IO.Path.Combine(Controles.Base.DbCore.DirDocs, (string.IsNullOrEmpty(DocTabla) ? "Clientes": DocTabla) + " " + Controles.Base.DbCore.IdSeleccionado.ToString());
            
            if (CrearDir)
            {
                Directory.CreateDirectory(MiDir);
            }           

            return MiDir;
        }

        #endregion Procedimientos Publicos

        #region Procedimientos Privados

        /// <summary>
        /// Expects at least one row from getDocTablas; an empty table makes Rows[0] throw. The
        /// title shows that row's "Seleccion" value and "&lt;DocNombre&gt; seleccionado".
        /// </summary>
        private async Task CargaValores()
        {
            DataTable dt = await DbCore.getDocTablas(DocTabla);
            DataRow row = dt.Rows[0];
            TituloSel1.Nombre = row["Seleccion"].ToString();
            TituloSel1.Titulo = DocNombre + " seleccionado";
        }

        private void LbFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

            //Si no hay item seleccionado Fin
            if (lbFiles.SelectedItem == null)
            {
                return;
            }


            //Almacenamos el valor de la fila seleccionada
            FileToImageIconConverter Sel = (FileToImageIconConverter)lbFiles.SelectedItem;
            if (File.Exists(Sel.FilePath))
            {
                // PDFs, matched case-insensitively by extension, open in the in-app web viewer.
                // Other files open in their default program, and a file that no longer exists is
                // ignored.
                if (Path.GetExtension(Sel.FilePath).ToLower() == ".pdf")
                {
                    ModalWeb.Abre("PDF", Sel.FilePath, "");
                    return;
                }
                Ejecutar(Sel.FilePath);
            }


        }

        /// <summary>
        /// Rebuilds the list from the local folder, newest first. Each file is matched by name to
        /// the server metadata when the file server answers. With UpdateFolder true it also uploads
        /// recent files missing from the server in the background.
        /// </summary>
        private void CargaFicheros(bool UpdateFolder = false)
        {
            bool Actualiza;
            try
            {
                // Any exception while checking the server is treated the same as the server being
                // down.
                Actualiza = TorleLio.BaseFS.FS.Alive();
            }
            catch
            {
                Actualiza = false;
            }
           
            //Cargamos los documento asociados al origen con todos los datos del fichero asociado en el FS
            Dictionary<string, DocFS> FilesDicLocal = new Dictionary<string, DocFS>();
            if (Actualiza)
            {
                DataTable dtFiles = TorleLio.BaseFS.FS.getDocumentosByOrigen(Encryption.EncryptData(DbCore.BBDD), Encryption.EncryptData(string.IsNullOrEmpty(DocTabla) ? "Clientes" : DocTabla), Encryption.EncryptData(DbCore.IdSeleccionado.ToString()));
                // If the server returned no usable table, the dictionary stays empty and every
                // file is listed without server metadata.
                if (dtFiles != null && dtFiles.Columns.Contains("DocNombre"))
                {
                    foreach (DataRow rowFiles in dtFiles.Rows)
                    {
                        string ClaveFiles = rowFiles["DocNombre"].ToString();
                        // Keyed by DocNombre; if the server returns the same name twice, the later
                        // row replaces the earlier one.
                        FilesDicLocal[ClaveFiles] = new DocFS((Guid)rowFiles["DocId"], (bool)rowFiles["DocAlumno"], (bool)rowFiles["DocProfesor"]);
                    }
                }
            }

                //Nueva lista
                List<FileToImageIconConverter> colFiles = new List<FileToImageIconConverter>();
            int Index = -1;
            int r = 0;
            //Si existe el directorio
            if (System.IO.Directory.Exists(DirDoc()))
            {
                DirectoryInfo dirInfo = new DirectoryInfo(DirDoc());

                //Ordenamos los ficheros por fecha de modificación
                FileInfo[] allFiles = dirInfo.GetFiles("*.*").OrderByDescending(f => f.LastWriteTime).ToArray();

                foreach (FileInfo file in allFiles.Where(file => !FileIsHidden(file.FullName)).ToArray())
                {
                    // Matching is by exact name under the dictionary's default, case-sensitive
                    // comparer. Unmatched files get Guid.Empty and every flag false.
                    if(FilesDicLocal.ContainsKey(file.Name))
                    {
                        DocFS docfs = FilesDicLocal[file.Name];
                       
                        colFiles.Add(new FileToImageIconConverter(docfs.DocId, file.FullName, file.LastWriteTime, file.Length, docfs.DocAlumno, docfs.DocProfesor, Actualiza, Actualiza));
                    } else
                    {
                        colFiles.Add(new FileToImageIconConverter(Guid.Empty, file.FullName, file.LastWriteTime, file.Length, false, false, false, false));
                    }
                    r++;
                }

                //Actualizamos los ficheros que falten en el FS con los locales pero lo hacemos de forma asincrona, no puede evitar mostrar los ficheros locales esperando que termine el proceso de actualización
                if (UpdateFolder)
                {
                    // Runs after the local list is built, so the list never waits for uploads. The
                    // empty catch drops any upload exception, which also ends the remaining
                    // uploads.
                    Controles.Base.LanzaEnOtroHilo(100, false, async (b, c) => {
                        try
                        {
                            await UpdateFileAsync(allFiles);
                        }
                        catch
                        {

                        }
                    });
                }
            }

            lbFiles.ItemsSource = colFiles;

            // Index stays -1, so the preview column always collapses and, once the deferred setter
            // runs, nothing is selected.
            if (Index < 0)
            {
                GridDoc.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Pixel);
            }

            Controles.Base.LanzaEnOtroHilo(new EventHandler((b, t) => {
                lbFiles.SelectedIndex = Index;
            }));
                            

            //Refrescamos el nombre el tabitem padre
            FindParentBaseTab()?.ActualizaNombreTabs();
        }

        /// <summary>
        /// For each non-hidden file changed in the last month and not found on the server, uploads
        /// it under the current record's key. An exception stops the loop and reaches the caller.
        /// </summary>
        private async Task UpdateFileAsync(FileInfo[] files)
        {
            bool Actualiza;
           
            try
            {
                Actualiza = TorleLio.BaseFS.FS.Alive();
            }
            catch
            {
                Actualiza = false;
            }
            
            //Si existe el directorio y esta activado el Fileserver
            if (Actualiza)
            {
                foreach (FileInfo file in files)
                {
                    //Si no es hidden
                    if (!Controles.Base.FileIsHidden(file.FullName))
                    {
                        //Actualizamos los ficheros que falten en el FS
                        if (file.LastWriteTime > DateTime.Now.AddMonths(-1) && !TorleLio.BaseFS.FS.ExistFile(Encryption.EncryptData("Documentos\\" + VelneMex.Controles.Base.DbCore.BBDD + "\\" + file.FullName.Substring(VelneMex.Controles.Base.DbCore.DirDocs.Length + 1))))
                        {
                            byte[] contents = File.ReadAllBytes(file.FullName);                                
                            string Fichero = (string.IsNullOrEmpty(DocTabla) ? "Clientes" : DocTabla) + " " + Controles.Base.DbCore.IdSeleccionado.ToString() + @"\" + file.Name;
                            await TorleLio.TelmevexFileServer.UploadFileAsync(Controles.Base.DbCore.BBDD+ "\\" + Fichero, contents, true, Controles.Base.DbCore.BBDD, Controles.Base.DbCore.Maquina, Controles.Base.DbCore.AppVersion.ToString());
                            Actualizar = true;
                        }
                    }
                }
            }
        }

        private void Imagen_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // A left double-click opens the current image in a modal FotoShow.
                if (e.ClickCount >= 2)
                {
                    FotoShow foto = new FotoShow(Imagen.Source, true);
                    Controles.BaseModal modal = new Controles.BaseModal();
                    modal.Abre("Foto", foto);
                }
            }
        }

        /// <summary>
        /// UseShellExecute lets a document open in its associated program. For a bare name such as
        /// "Explorer", GetDirectoryName gives an empty working directory.
        /// </summary>
        private void Ejecutar(string Fichero, string Argumentos = "")
        {
            try
            {
              
                //Abrimos el fichero con el programa por defecto
                _ = Process.Start(new ProcessStartInfo()
                { 
                    UseShellExecute = true, 
                    WorkingDirectory = System.IO.Path.GetDirectoryName(Fichero), 
                    FileName = Fichero, 
                    Arguments = Argumentos // Escapamos por si hay espacios en la ruta
                });

                Actualizar = true;

            }
            catch (Exception ex)
            {
                // The failure notice is not awaited, so the method returns while it is still
                // shown.
                Alertas.Aviso("No se ha podido abrir el fichero.\nError: " + ex.Message, null, Controles.Alertas.Animaciones.Si, false);
            }
        }

        /// <summary>
        /// Turns the handler's System.Drawing bitmap into a WPF BitmapImage by writing it as BMP to
        /// a memory stream and decoding it back. It also records the bitmap's size for crop
        /// mapping.
        /// </summary>
        private void PaintImage()
        {
            MemoryStream memory = new MemoryStream();
            currImgHandler.CurrentBitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
            memory.Position = 0;

            byte[] data = new byte[memory.Length];
            memory.Read(data, 0, Convert.ToInt32(memory.Length));
            memory.Position = 0;

            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // The stream is rewound after the Read above, so the BitmapImage decodes from the
            // start.
            bitmapImage.StreamSource = memory;
            bitmapImage.EndInit();
            
            ImageW = bitmapImage.Width;
            ImageH = bitmapImage.Height;
            Imagen.Source = bitmapImage;
            Imagen.Stretch = Stretch.Uniform;
        }

        /// <summary>
        /// Waits until the file can be opened for writing or the time runs out. It sleeps 200 ms
        /// between tries on the calling thread and returns silently either way; a missing file
        /// returns at once.
        /// </summary>
        public void WaitForUnlock(string Fichero, int Segundos = 5)
        {
            if (File.Exists(Fichero))
            {
                TimeSpan delay = TimeSpan.FromSeconds(Segundos);

                //Añadimos un milisegundo por cada 20 Kb
                delay += TimeSpan.FromMilliseconds(new FileInfo(Fichero).Length / 20000d);
                // Example: with 5 seconds and a 1,000,000-byte file, the limit is 5 s plus 50 ms.
                DateTime start = DateTime.Now;
                while (DateTime.Now - start < delay)
                {
                    try
                    {
                        // OpenWrite opens the existing file without truncating it, so this probe
                        // leaves its contents unchanged.
                        using (FileStream inputStream = File.OpenWrite(Fichero))
                        {
                            // File became available.
                            inputStream.Close();
                        }
                        return;
                    }
                    catch
                    {
                        Thread.Sleep(200);
                        continue;
                    }                    
                }
            }
        }  

        //Se envia a bbdd al hacer el check también
        private void CheckBox_Unchecked_DocAlumno(object sender, RoutedEventArgs e)
        {
            // Sends the DocAlumno visibility flag for this row's DocId. The task is discarded, so
            // a failure is not seen here; the three handlers below do the same with the other flag
            // and value.
            var _this = sender as System.Windows.Controls.CheckBox;
            if (_this != null)
            {
                FileToImageIconConverter origen = _this.DataContext as FileToImageIconConverter;
                if (origen != null)
                {
                    _ = TorleLio.BaseFS.FS.VisibilityFileByDocIdAsync(Encryption.EncryptData(DbCore.BBDD), Encryption.EncryptData(origen.DocId.ToString()), Encryption.EncryptData("DocAlumno"), false);
                }
            }
        }

        private void CheckBox_Checked_DocAlumno(object sender, RoutedEventArgs e)
        {
            var _this = sender as System.Windows.Controls.CheckBox;
            if (_this != null)
            {
                FileToImageIconConverter origen = _this.DataContext as FileToImageIconConverter;
                if (origen != null)
                {
                    _ = TorleLio.BaseFS.FS.VisibilityFileByDocIdAsync(Encryption.EncryptData(DbCore.BBDD), Encryption.EncryptData(origen.DocId.ToString()), Encryption.EncryptData("DocAlumno"), true);
                }
            }
        }

        private void CheckBox_Checked_DocProfesor(object sender, RoutedEventArgs e)
        {
            var _this = sender as System.Windows.Controls.CheckBox;
            if (_this != null)
            {
                FileToImageIconConverter origen = _this.DataContext as FileToImageIconConverter;
                if (origen != null)
                {
                    // Same pattern, setting DocProfesor to true.
                    _ = TorleLio.BaseFS.FS.VisibilityFileByDocIdAsync(Encryption.EncryptData(DbCore.BBDD), Encryption.EncryptData(origen.DocId.ToString()), Encryption.EncryptData("DocProfesor"), true);
                }
            }
        }

        private void CheckBox_Unchecked_DocProfesor(object sender, RoutedEventArgs e)
        {
            var _this = sender as System.Windows.Controls.CheckBox;
            if (_this != null)
            {
                FileToImageIconConverter origen = _this.DataContext as FileToImageIconConverter;
                if (origen != null)
                {
                    // Same pattern, setting DocProfesor to false.
                    _ = TorleLio.BaseFS.FS.VisibilityFileByDocIdAsync(Encryption.EncryptData(DbCore.BBDD), Encryption.EncryptData(origen.DocId.ToString()), Encryption.EncryptData("DocProfesor"), false);
                }
            }
        }

        #endregion Procedimientos Privados
    }
}
