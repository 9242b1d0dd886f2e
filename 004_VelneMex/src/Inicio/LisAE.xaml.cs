/*
 * Lists the local databases in a grid and lets the user add or delete one. The Loaded handler
 * fills DataGrid1 from GetBBDDLocal, and the add and delete handlers call it again afterwards to
 * refresh. Adding opens an AddAE modal: in EsSqlWS mode the chosen name is stored in the first
 * free configuration slot, and otherwise a DescargaBBDD modal downloads that database.
 */
using System.Windows;
using Base = VelneMex.Controles.Base;

namespace VelneMex.Inicio
{
    public partial class LisAE : Controles.BaseControlModal
    {
        public LisAE()
        {
            InitializeComponent();
            this.Loaded += LisAE_Loaded;
        }

        private async void LisAE_Loaded(object sender, RoutedEventArgs e)
        {
            // With Cancelar disabled, the list can only be left through Aceptar.
            BaseModal.BtnCancelar.IsEnabled = false;

            // Binds the DataView of the returned table; it is rebuilt on every add or delete.
            DataGrid1.DataContext = (await Base.DbCore.GetBBDDLocal()).DefaultView;
        }



        private async void EnError(string Mensaje)
        {
            await Base.Alertas.Aviso(Mensaje, null, Controles.Alertas.Animaciones.Si, false, true);
            BaseModal.BtnAceptar.IsEnabled = true;
            MainPanel.IsEnabled = true;
        }


        #region "Es obligatorio para aplicar ahora"
        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            base.Aceptar_Click(sender, e);
        }
        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }
        #endregion "Es obligatorio para aplicar ahora"


        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            AddAE _LisAE = new AddAE();
            Controles.BaseModal _Mes = new Controles.BaseModal();
            var Result = _Mes.Abre("Añadir autoescuela", _LisAE, null, "Aceptar", "Cancelar", MahApps.Metro.IconPacks.PackIconMaterialKind.PlusCircleOutline, MahApps.Metro.IconPacks.PackIconMaterialKind.Close);
            if (Result == true)
            {
                string BBDD = _LisAE.BBDD;
                if (Base.DbCore.EsSqlWS == true)
                {
                    // Slots BBDD1 to BBDD9 are checked in order and the name goes into the first
                    // empty one; if all nine are full, nothing is stored.
                    for (int a = 1; a <= 9; a++)
                    {
                        if (TorleLio.ConfigLocal.Read("configBBDD", "BBDD" + a.ToString(), string.Empty, TorleLio.ConCheckSum.Si).Equals(string.Empty))
                        {
                            TorleLio.ConfigLocal.Write("configBBDD", "BBDD" + a.ToString(), BBDD, TorleLio.ConCheckSum.Si);
                            break;
                        }
                    }
                }
                else
                {
                    // Without SqlWS, adding means downloading the database, with false so that no
                    // local data is sent first.
                    DescargaBBDD _DescargaBBDD = new DescargaBBDD(BBDD, false);
                    Controles.BaseModal _MesME = new Controles.BaseModal();
                    _MesME.Abre("Descargando base de datos", _DescargaBBDD, null, "Reintentar", "Cancelar", MahApps.Metro.IconPacks.PackIconMaterialKind.Update, MahApps.Metro.IconPacks.PackIconMaterialKind.Close);
                }
            }
            // Refreshes the grid whether or not the dialog was accepted.
            LisAE_Loaded(null, null);
        }

        private async void ButtonDel_Click(object sender, RoutedEventArgs e)
        {

            var result = await Base.Alertas.Pregunta("¿Estás seguro que quieres eliminar esta autoescuela?", Controles.Alertas.TiposPregunta.AceptarCancelar, null, Controles.Alertas.Animaciones.Si, true);
            if (result == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
            {
                // The database deleted is the one selected in the grid.
                if (DataGrid1.SelectedItem is System.Data.DataRowView Fila)
                {
                    // The first column of the selected row is the name passed to BorraBBDDLocal;
                    // with no row selected, nothing is deleted.
                    await Base.DbCore.BorraBBDDLocal(Fila[0].ToString());
                }
            }

            // Refreshes the grid even when the user cancelled the question.
            LisAE_Loaded(null, null);
        }
    }
}
