/*
 * Lets the user pick a postal code by searching towns as they type, optionally within a province.
 * The province combo starts on the selected section's province. A row selection stores its
 * PobCodPos in CodPosSeleccionado, and accepting closes the dialog only when a positive code was
 * chosen.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using Fun = VelneMex.Controles.Base.Fun;

namespace VelneMex.Alumnos
{
    public partial class CodPos
    {
        /// <summary>
        /// Stays 0 until a grid row is selected; a value of 0 or less makes Accept act as Cancel.
        /// </summary>
        public int CodPosSeleccionado;

        public CodPos()
        {
            InitializeComponent();
            Loaded += CodPos_Loaded;
        }

        private async void CodPos_Loaded(object sender, RoutedEventArgs e)
        {
            TextBoxNombre.Focus();

            ComboUtils.CargaCombo(ComboProvincia, await DbCore.getComboProvincias(true, false));
            // The province is chosen after a 100-unit delay, using the SecProCode of the selected
            // section.
            Base.LanzaEnOtroHilo(100, async(s, a) => ComboUtils.ComboSelect(ComboProvincia, (await DbCore.SeccionSeleccionada())["SecProCode"]));
        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            if (CodPosSeleccionado > 0)
                base.Aceptar_Click(sender, e);
            else
                base.Cancelar_Click(sender, e);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }

        private async void TextBoxNombre_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Searches start at three characters; a shorter text clears the grid. When no province
            // is selected the province filter is 0.
            if (TextBoxNombre.Text.Length < 3)
                DataGrid1.DataContext = null;
            else
                DataGrid1.DataContext = (await DbCore.GetListaCodPos(TextBoxNombre.Text, Fun.ToInt(ComboProvincia.SelectedValue, 0))).DefaultView;
        }

        protected void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count <= 0 || e.AddedItems[0].GetType() != typeof(DataRowView))
                return;

            var row = (DataRowView)e.AddedItems[0];
            CodPosSeleccionado = Fun.ToInt(row["PobCodPos"], 0);
        }

        protected void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click accepts straight away, so it closes with the code stored from the row
            // selection.
            Aceptar_Click(null, null);
        }
    }
}
