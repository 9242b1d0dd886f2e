/*
 * Lists the installed driving-school databases and lets the user add or uninstall one. OnLoaded
 * fills DataGrid1 from DbCore.GetBBDDLocal, and selecting a row stores its "Value" column in
 * mBBDD, which Baja_Click then acts on. Adding and uninstalling work in one of two ways. When
 * DbCore.EsSqlWS is true, database names are kept in nine encrypted configBBDD slots of
 * ConfigLocal. Otherwise, adding opens a download dialog and uninstalling restarts the app with a
 * /DelBBDD argument. UltBBDD and UltSeccion remember the last login choice and are cleared when
 * that database is removed.
 */
using System;
using System.Threading.Tasks;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Reflection;
using System.IO;
using System.Globalization;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using TorleLio;
using VelneMex.Controles;
using VelneMex.Inicio;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Interaction logic for BusAutoescuelas.xaml
    /// </summary>
    public partial class BusAutoescuelas : BaseListado
    {
        /// <summary>
        /// Name of the selected database; empty means no row is selected. Set by the grid selection
        /// and also by Nuevo_Registro_ClickAsync after a successful add.
        /// </summary>
        string mBBDD = string.Empty;
        
        public BusAutoescuelas()
        {
            InitializeComponent();
            Tabla = "Autoescuelas";

            #region formato de la cuadricula
            // Turns off the base listing's search, default, order and print buttons, so the grid
            // only serves to pick a database.
            conBtnBuscar=false;
            conBtnDefecto = false;
            conBtnOrden = false;
            conBtnImprimir = false;
            #endregion
        }


        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            // The grid is rebuilt from the locally known databases on every load, including the
            // reloads after adding or uninstalling.
            AsignarDataGrid(DataGrid1, await DbCore.GetBBDDLocal(), true);

            //Fecha ejecución
            DateTime appDateTime = System.IO.File.GetLastWriteTime(System.Reflection.Assembly.GetExecutingAssembly().Location);

            //Label version
            LabelAppVersion.Content = MainWindow.NombreApp + " V" + DbCore.AppVersion.ToString(3) + " " + appDateTime.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }



        /// <summary>
        /// Left empty so the listing adds no buttons of its own.
        /// </summary>
        protected override void CargarBotones()
        {
        }

        /// <summary>
        /// Nueva autoescuela
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override async void Nuevo_Registro_ClickAsync(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless the user holds the Add privilege for this screen's code.
            if (PedirPrivilegio(GetCode(), TiposPrivilegio.Add)) 
            {
                AddAE MuestraControl = new AddAE();

                BaseModal VentanaModal = new BaseModal();

                bool? Result = VentanaModal.Abre("Añadir autoescuela", MuestraControl, null, "Aceptar", "Cancelar", MahApps.Metro.IconPacks.PackIconMaterialKind.Check, MahApps.Metro.IconPacks.PackIconMaterialKind.Close);
                if (Result == true)
                {
                    // Takes the name from the dialog, so mBBDD now points to the new database and
                    // no longer to the selected row.
                    mBBDD = MuestraControl.BBDD;
                    if (DbCore.EsSqlWS)
                    {
                        //Como solo se puede trabajar con una BBDD en local, pero con tantas como las que haya instalada en SQL, guardaremos las instaladas en el fichero config, para entender al app de una instalación multiple
                        bool BBDDAdd = false;
                        // Fills the first free slot of BBDD1..BBDD9. For example, if BBDD1 and
                        // BBDD2 already hold names, the new one goes into BBDD3. If all nine are
                        // filled, nothing is written and the user is warned.
                        for(int i = 1; i <= 9; i++)
                        {
                            if (ConfigLocal.Read("configBBDD", $"BBDD{i}", string.Empty, ConCheckSum.Encrypt).Equals(string.Empty))
                            {
                                ConfigLocal.Write("configBBDD", $"BBDD{i}", mBBDD, ConCheckSum.Encrypt);
                                BBDDAdd = true;
                                break;
                            }
                        }
                        if (!BBDDAdd) await Alertas.Aviso("El límite de autoescuelas instaladas es 9, borre alguna para continuar.");
                    }
                    else
                    {
                        // In non-SQL mode, the database is fetched through a DescargaBBDD control
                        // inside a modal that offers Reintentar and Cancelar.
                        DescargaBBDD DescargaBt = new DescargaBBDD(mBBDD); //Crear el control de descarga de la bbdd
                        BaseModal VentanaModalDescarga = new BaseModal();
                        VentanaModalDescarga.Abre("Descargando base de datos", DescargaBt, null, "Reintentar", "Cancelar", MahApps.Metro.IconPacks.PackIconMaterialKind.Download, MahApps.Metro.IconPacks.PackIconMaterialKind.Close);
                    }
                }
                // Reloads the grid whether the dialog was accepted or not. The returned task is
                // not awaited.
                OnLoaded();
            }
        }

        protected override async void Baja_Click(object sender, RoutedEventArgs e)
        {
            if (mBBDD == string.Empty) return;//Si se pulsa en la cabecera no es necesario borrar nada
            
            // Uninstalling needs the Delete privilege, on top of a selected row.
            if (PedirPrivilegio(GetCode(), TiposPrivilegio.Delete)) 
            {
                // The button bar is disabled while the confirmation question is open. The finally
                // block re-enables it and reloads the grid even if an exception is thrown.
                Botonera.IsEnabled = false;
                try
                {
                    if (await Alertas.Pregunta("¿Estas seguro que quiere desinstalar esta autoescuela?", Alertas.TiposPregunta.AceptarCancelar) == MessageDialogResult.Affirmative)
                    {
                        if (DbCore.EsSqlWS)
                        {
                            // Clears only the first slot whose decrypted value matches mBBDD,
                            // which frees it for a later add.
                            for(int i = 1; i <= 9; i++)
                            {
                                if (ConfigLocal.Read("configBBDD", $"BBDD{i}", string.Empty, ConCheckSum.Encrypt).Equals(mBBDD))
                                {
                                    ConfigLocal.Write("configBBDD", $"BBDD{i}", string.Empty, ConCheckSum.Encrypt);
                                    break;
                                }
                            }
                            //Borrar la ultima BBDD Y Seccion en caso de que sean las mismas que desinstalamos, asi cuando se abra login cogerá por defecto la primera de la lista
                            if (UltBBDD == mBBDD)
                            {
								UltBBDD = string.Empty;
								UltSeccion = Guid.Empty;
                            }
							//Reiniciar aplicación 
							App.Reiniciar();
						}
                        else
                        {
                            //Cuando ya no haya mas autoescuelas se recreará basura, solo en caso de hacerlo manualmente (no en el desinstalar que reinicia de cero)
                            await Alertas.Aviso("En el proceso de desinstalación se reiniciará " + MainWindow.NombreApp);
                            if (UltBBDD == mBBDD)
                            {
                                UltBBDD = string.Empty;
                                UltSeccion = Guid.Empty;
                            }
                            // Restarts the app with "/DelBBDD " followed by the database name as
                            // its argument.
                            App.Reiniciar("/DelBBDD " + mBBDD);
                        }     
                    }
                }
                finally
                {
                    Botonera.IsEnabled = true;
                    await OnLoaded();
                }

            }
        }

        //Privilegios Ultima BBDD utilizada
        public static string UltBBDD
        {
            get
            {
                // Returns an empty string when no database has been remembered yet.
                return ConfigLocal.Read("LoginUltBBDD", string.Empty);
            }
            set
            {
                ConfigLocal.Write("LoginUltBBDD", value);
            }
        }

        public static Guid UltSeccion
        {
            get
            {
                // Returns Guid.Empty when no section has been stored.
                return ConfigLocal.Read("LoginUltSeccion", Guid.Empty);
            }
            set
            {
                ConfigLocal.Write("LoginUltSeccion", value);
            }
        }





        protected override void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Deselections produce no added items and are ignored, so mBBDD keeps its previous
            // value.
            if (e.AddedItems.Count == 0) return;
            // Only real DataRowView rows are read; any other kind of grid item is skipped.
            if (e.AddedItems[0].GetType() != typeof(DataRowView)) return;
            DataRowView RowContacto = (DataRowView)e.AddedItems[0];
            
            mBBDD = RowContacto["Value"].ToString();
        }


        /// <summary>
        /// Overridden as empty, so a double-click does not open a detail view.
        /// </summary>
        protected override void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

    }
}
