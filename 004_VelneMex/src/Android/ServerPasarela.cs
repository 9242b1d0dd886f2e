/*
 * Answers requests from the phone gateway by overriding Server hooks; each hook takes a request
 * and returns a text reply. The En* checks return an empty string when the desktop is on the
 * needed screen and a Spanish message otherwise. AltaDoc decodes one or two photos and then, by
 * document kind, does one of three things: it stores a face photo, it saves and uploads a
 * document, or it reads an identity card's MRZ and hands the data and a cropped face image to
 * Alumnos.DatosPersonales. UI work is queued through LanzaEnOtroHilo, so replies go back before
 * that work finishes. Mrz keeps a reader and a glyph finder between calls.
 */
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using HAPILib;
using PasarelaTcp;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;

namespace VelneMex.Android
{
	public class ServerPasarela : Server
    {
        /// <summary>
        /// Values arrive as ints in TipoDoc and are cast by position, so Dnie4 is 0, Foto is 7 and
        /// Doc is 8; reordering members changes which branch and which crop offsets a request gets.
        /// </summary>
        public enum TiposDoc
        {
            Dnie4,
            Dnie3,
            Dnie,
            Nie,
            Nie2,
            Pass,
            Dni,
            Foto,
            Doc,
        }

        #region Espera Comandos
        /// <summary>
        /// Kept between Mrz calls and rebuilt together only when a request names a different
        /// document type; mGlifos is built from mDni, so the two must be replaced as a pair.
        /// </summary>
        Dnis.Glifos mGlifos;
        Dnis.LectorDni mDni;

        protected override async Task<string> Mrz(PasarelaAltaDoc ParamMrz)
        {
            // Both sides are compared as ints, so this relies on LectorDni.Tipos sharing its
            // numbering with the TipoDoc the phone sends.
            if (mDni == null || (int)mDni.Tipo != ParamMrz.TipoDoc)
            {
                mDni = new Dnis.LectorDni((Dnis.LectorDni.Tipos)ParamMrz.TipoDoc, Dnis.TiposGlifos.Glifos4EsquinasPeque);
                mGlifos = new Dnis.Glifos(mDni);
            }

            using (Bitmap bmp = (Bitmap)FunImage.Bytes2Image(ParamMrz.Foto1))
            {
                // Works on a quarter-size copy, e.g. 4000x3000 becomes 1000x750; the copy is
                // disposed once DameGlifos has returned.
                var image = new AForge.Imaging.Filters.ResizeBicubic(bmp.Width / 4, bmp.Height / 4).Apply(bmp);
                image.Save(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\VelneMex\\DebugMrzAndroid.jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
                Bitmap NewBmp = mGlifos.DameGlifos(image);
                image.Dispose();

                // A null result means no glyph bitmap was found, and the method falls through to
                // the empty reply.
                if (NewBmp != null)
                {
                    OCR OCR = new OCR();
                    // mDni.MRZ is read only after Reverso is assigned, so OCR works on data from
                    // this image; any non-null OCR result counts as success.
                    mDni.Reverso = NewBmp;
                    if (OCR.ProcessSimple(mDni.MRZ) != null)
                    {
                        return "Éxito!!!!!!!!";
                    }
                }
            }
            // The empty reply covers both failures: no glyphs found, or OCR returning null.
            return "";
        }
        #endregion

        #region AltaDoc
        protected override async Task<string> AltaDoc(PasarelaAltaDoc mAltaDoc)
		{
			TiposDoc TipoDoc = (TiposDoc)mAltaDoc.TipoDoc;
			Bitmap bmp1 = (Bitmap)FunImage.Bytes2Image(mAltaDoc.Foto1);
			Bitmap bmp2 = null;
			// Decides who disposes the decoded bitmaps: the finally block does, unless the
			// identity branch hands them to a deferred handler that disposes them after saving.
			bool DisposeBmps = true;
			try
			{
				// Foto2 is optional; with no second photo bmp2 stays null, and every later step
				// treats that as a one-image request.
				if (mAltaDoc.Foto2 != null)
				{
					bmp2 = (Bitmap)FunImage.Bytes2Image(mAltaDoc.Foto2);
				}

				if (TipoDoc == TiposDoc.Foto)
				{
                    // The photo is accepted only when the current navigation is a BaseTab; the
                    // original bytes are stored, not the decoded bitmap, and the reload is queued
                    // through LanzaEnOtroHilo.
                    if (MainWindow.Current.ActualNavegacion is BaseTab mBase)
                    {
						await DbCore.SetImagen(mBase.Foto.ImaTabla, mBase.Foto.ImaOrigenId, mAltaDoc.Foto1);
						LanzaEnOtroHilo(new EventHandler((a, b) =>
						{
							mBase.Foto.CargaImagen();
						}));

                        // Disposed and nulled here so that the finally block's null-conditional
                        // call skips it.
                        bmp1.Dispose();
                        bmp1 = null;
					}
					else
					{
						return "No ha sido posible cargar la foto";
					}
				}
				else if (TipoDoc == TiposDoc.Doc)
				{
					// The name has no extension, because GrabaFotosAsync adds .jpg; the timestamp,
					// down to seconds, gives each upload its own name unless two land in the same
					// second.
					await GrabaFotosAsync(Path.Combine(Documentos.DetDocumentos.DirDoc(true), TipoDoc.ToString() + "_" + Ahora.Now.ToString("yyyyMMdd HHmmss")), bmp1, bmp2);

					// The list is refreshed only when a document table is set and a refresh
					// handler is attached.
					if (Documentos.DetDocumentos.DocTabla != string.Empty && Documentos.DetDocumentos.RefrescaFicheros != null)
					{
						LanzaEnOtroHilo(new EventHandler((a, b) =>
						{
							Documentos.DetDocumentos.RefrescaFicheros(this, null);
						}));
					}
				}
				else //DNI
				{
					// When a second photo is present the MRZ is read from it, while the face image
					// is always cut from bmp1.
					Bitmap bmp = bmp1;

					if (bmp2 != null)
					{
						bmp = bmp2;
					}

					// Cuts a centred band 95% wide and 34.2% high, starting at 62% of the height;
					// for a 1000x600 bitmap that is Width 950, Height 205, X 25, Y 372.
					Rectangle ToCut = new Rectangle
					{
						Width = Convert.ToInt32(bmp.Width * 0.95m),
						Height = Convert.ToInt32(bmp.Height * 0.342m)
					};
					ToCut.X = (bmp.Width - ToCut.Width) / 2;
					ToCut.Y = Convert.ToInt32(bmp.Height * 0.62m);
					bmp = (Bitmap)FunImage.CropImage(bmp, ToCut);

					iMRZ mMrz = await MRZ.ProcessImage(bmp);
					// A null result or HayError ends the request with the lighting hint before any
					// UI or file work, and the finally block disposes both bitmaps.
					if (mMrz == null || mMrz.HayError)
					{
						return "¡No se ha podido leer, mejore la luz e intente que no haya destellos de brillo ni sombras!";
					}
					// Porcentaje sets the crop height as a fraction of bmp1's height, and
					// PosicionX/Y set the top-left corner as fractions of its width and height;
					// Dnie keeps the default 0.55555556, and Foto and Doc never reach this switch.
					decimal Porcentaje = 0.55555556m;
					decimal PosicionX = 0;
					decimal PosicionY = 0;

					switch (TipoDoc)
					{
						case TiposDoc.Dnie:
							PosicionX = 0.69m;
							PosicionY = 0.39m;
							break;
						case TiposDoc.Nie:
							PosicionX = 0.0584112149532m;
							PosicionY = 0.37037037037037m;
							break;
						case TiposDoc.Nie2:
							Porcentaje = 0.7185185185m;
							PosicionX = 0.023364485981m;
							PosicionY = 0.02514814814814m;
							break;
						case TiposDoc.Dni:
							Porcentaje = 0.611111111m;
							PosicionX = 0.023364485981m;
							PosicionY = 0.203703703703m;
							break;
						case TiposDoc.Dnie3:
							Porcentaje = 0.7185185185m;
							PosicionX = 0.023364485981m;
							PosicionY = 0.14814814814814m;
							break;
                        case TiposDoc.Dnie4:
							Porcentaje = 0.7185185185m;
							PosicionX = 0.023364485981m;
							PosicionY = 0.02514814814814m;
							break;
						case TiposDoc.Pass:
							Porcentaje = 0.7185185185m;
							PosicionX = 0.0555555555555m;
							PosicionY = 0.2590163934426m;
							break;
					}

					// Width is three quarters of the height; for a 1000x600 Dnie photo that gives
					// Height 333 (600*0.55555556=333.33), Width 249, X 690, Y 234.
					Rectangle Raux = new Rectangle
					{
						Height = Convert.ToInt32(bmp1.Height * Porcentaje)
					};
					Raux.Width = (Raux.Height * 3) / 4;
					Raux.X = Convert.ToInt32(bmp1.Width * PosicionX);
					Raux.Y = Convert.ToInt32(bmp1.Height * PosicionY);
					byte[] aFoto = FunImage.Image2Bytes(FunImage.CropImage(bmp1, Raux), ImageFormat.Jpeg);
					// From here on bmp1 and bmp2 outlive this method: the finally block leaves
					// them alone, and the EventoTrasAlta handler disposes them after
					// GrabaFotosAsync.
					DisposeBmps = false;
					LanzaEnOtroHilo(new EventHandler((a, b) =>
					{
						try
						{
							// The handler is set before navigating, so it is in place when
							// Alumnos.DatosPersonales is shown. It loads the MRZ data and face
							// bytes, then saves both photos under a Clientes folder named after
							// the selected id, with the MRZ DNI in the file name.
							Alumnos.DatosPersonales.EventoTrasAlta = new EventHandler(async (x, y) =>
							{
								((Alumnos.DatosPersonales)x).CargaMrz(mMrz, aFoto);
								// Saving errors are reported through Base.Alertas.Aviso instead of
								// escaping the async event handler, and the bitmaps are disposed
								// either way.
								try
								{
									await GrabaFotosAsync(Path.Combine(Path.Combine(DbCore.DirDocs, "Clientes " + DbCore.IdSeleccionado.ToString()), TipoDoc.ToString() + "_" + mMrz.DNI), bmp1, bmp2);
								}
								catch (Exception mErr)
								{
									Base.Alertas.Aviso(mErr);
								}
								finally
								{
									bmp1?.Dispose();
									bmp2?.Dispose();
								}
							});
							// Selecting ConstanteNuevoId before switching to Detalles opens
							// details for a new record; when another screen is showing, a
							// TabAlumnos is added already on Detalles with that id.
							if (MainWindow.Current.ActualNavegacion is Alumnos.TabAlumnos)
							{
								DbCore.IdSeleccionado = DbCore.ConstanteNuevoId;
								((Alumnos.TabAlumnos)MainWindow.Current.ActualNavegacion).CambiarTab("Detalles");
							}
							else
							{
								MainWindow.Current.AddNavegacion(new Alumnos.TabAlumnos("Detalles"), false, DbCore.ConstanteNuevoId);
							}
						}
						finally
						{
							// The handler is cleared through a second LanzaEnOtroHilo call with
							// 2000 as its first argument, and this call is queued even if the
							// navigation above throws.
							LanzaEnOtroHilo(2000, new EventHandler((a, b) =>
							{
								Alumnos.DatosPersonales.EventoTrasAlta = null;
							}));
						}
					}));
				}

				// Sent by every branch that gets this far, including the identity branch, whose
				// saving still runs later.
				return "Recibido correctamente";
			}
			finally
			{
				if(DisposeBmps)
                {
					bmp1?.Dispose();
					bmp2?.Dispose();
				}
			}
        }

		/// <summary>
		/// Fichero is a path without extension, and its folder is created first. Two bitmaps are
		/// merged into one Fichero.jpg; a single one is saved as Fichero.jpg for bmp1 or
		/// Fichero_reverso.jpg for bmp2. Each saved file is then read back and uploaded.
		/// </summary>
		private async Task GrabaFotosAsync(string Fichero, Bitmap bmp1, Bitmap bmp2)
		{
			if (bmp1 != null || bmp2 != null)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Fichero));
				if (bmp1 != null && bmp2 != null)
				{
					FunImage.MergeTwoImages(bmp1, bmp2).Save(Fichero + ".jpg", ImageFormat.Jpeg);
					string mNomFichero = Path.GetFileName(Fichero + ".jpg");
					byte[] arrPhoto = File.ReadAllBytes(Fichero + ".jpg");
					// The remote path is BBDD, then DocTabla, a space, the selected id and the
					// file name; e.g. DocTabla T, id 7 and Doc_x.jpg give BBDD\T 7\Doc_x.jpg,
					// whatever the local folder was.
					string RutaFichero = Documentos.DetDocumentos.DocTabla + " " + Controles.Base.DbCore.IdSeleccionado.ToString() + "\\" + mNomFichero;

					await TorleLio.TelmevexFileServer.UploadFileAsync(Controles.Base.DbCore.BBDD + "\\" + RutaFichero,
						arrPhoto,
						true,
						Controles.Base.DbCore.BBDD,
						Controles.Base.DbCore.Maquina,
						Controles.Base.DbCore.AppVersion.ToString(),
						false,
						false);
				}
				else
				{
					if (bmp1 != null)
					{
						bmp1.Save(Fichero + ".jpg", ImageFormat.Jpeg);
						string mNomFichero1 = Path.GetFileName(Fichero + ".jpg");
						byte[] arrPhoto1 = File.ReadAllBytes(Fichero + ".jpg");
						string RutaFichero1 = Documentos.DetDocumentos.DocTabla + " " + Controles.Base.DbCore.IdSeleccionado.ToString() + "\\" + mNomFichero1;

						await TorleLio.TelmevexFileServer.UploadFileAsync(Controles.Base.DbCore.BBDD + "\\" + RutaFichero1,
							arrPhoto1,
							true,
							Controles.Base.DbCore.BBDD,
							Controles.Base.DbCore.Maquina,
							Controles.Base.DbCore.AppVersion.ToString(),
							false,
							false);
					}

					if (bmp2 != null)
					{
						bmp2.Save(Fichero + "_reverso.jpg", ImageFormat.Jpeg);
						string mNomFichero2 = Path.GetFileName(Fichero + "_reverso.jpg");
						byte[] arrPhoto2 = File.ReadAllBytes(Fichero + "_reverso.jpg");
						string RutaFichero2 = Documentos.DetDocumentos.DocTabla + " " + Controles.Base.DbCore.IdSeleccionado.ToString() + "\\" + mNomFichero2;

						await TorleLio.TelmevexFileServer.UploadFileAsync(Controles.Base.DbCore.BBDD + "\\" + RutaFichero2,
							arrPhoto2,
							true,
							Controles.Base.DbCore.BBDD,
							Controles.Base.DbCore.Maquina,
							Controles.Base.DbCore.AppVersion.ToString(),
							false,
							false);
					}
				}

				// Runs only when at least one bitmap was given; with both null, nothing is
				// written, uploaded or refreshed.
				MainWindow.Current.ActualizaFSDocumentos(true);
			}
		}

		#endregion

		#region Intro vale
		protected override async Task<string> IntroVale(string NVale)
        {
			string mError;
			// With no voucher screen open, EnVales supplies the same message its own check
			// returns.
			if (Diario.IntroVales.Current == null)
			{
				mError = this.EnVales();
			}
			else
			{
				mError = await Diario.IntroVales.Current.ProcesaVale(NVale);
			}
			return mError;
		}

		#endregion

		#region SendCamera
		protected override async Task<string> SendCamera(byte[] mFrame)
        {
            // Once MrzCorrecto is set, frames are no longer forwarded and each call returns the
            // success text; before that, frames go to the open camera window, if any, and the
            // reply is empty.
            if(Fotos.FotoShowCamera.MrzCorrecto)
            {
				return "Documento leido con éxito";
			}
            else
            {
                Fotos.FotoShowCamera.Current?.FrameByDroid(mFrame);
			}
            return "";
		}
        #endregion

        #region Distintas posibilidades
        protected override string EnAlta(int TipoDoc)
        {
			// Requires a logged-in user; the reply is returned at once, while the camera is
			// reopened later through LanzaEnOtroHilo.
			if (DbCore.UsuIdSeleccionada != Guid.Empty)
			{
				LanzaEnOtroHilo(new EventHandler((a, b) =>
				{
					// Any open camera modal is closed and one navigation level is removed, when
					// more than one exists, before the camera opens for the requested type.
					Fotos.FotoShowCamera.Current?.BaseModal.Close();

					if (MainWindow.Current.NavegacionCount > 1)
					{
						MainWindow.Current.BackNavegacion(false);
					}

					Fotos.FotoShowCamera.Abre(false, (Dnis.LectorDni.Tipos)TipoDoc, true);
				}));
				return "";
			}
			return "Es necesario estar logado en VelneMex";
			}

		protected override string EnDetallesFoto()
        {
            // Any open modal is closed through LanzaEnOtroHilo, whatever the check below decides.
            if(Modal.CurrentModal != null)
            {
                LanzaEnOtroHilo(new EventHandler((a, b) =>
                {
                    Modal.CurrentModal.Close();
                }));
            }

            // Ready only when the current tab is a BaseTab whose Foto is in edit mode.
            if (!(MainWindow.Current.ActualNavegacion is BaseTab MyTab && MyTab.Foto.ModoEdicion))
            {
                return "Es necesario que tu Gestion.Net este en detalles de un alumno o usuario";
            }
            return "";
        }

		protected override string EnDocumentos()
        {
			// Ready only when a document table is set.
			if (!(Documentos.DetDocumentos.DocTabla != string.Empty))
			{
				return "Es necesario que tu Gestion.Net este en documentos";
			}
			return "";
		}

		protected override string EnVales()
        {
			if (Diario.IntroVales.Current == null)
			{
				return "Es necesario que tu Gestion.Net este en Diario / Introducir vales";
			}
			return "";
		}
		#endregion //Distintas posibilidades
	}
}
