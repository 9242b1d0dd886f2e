/*
 * Asks which of a client entry's two tests, the main one or the auxiliary one, an action applies
 * to. Abre skips the dialog when either state code is empty; otherwise it labels two checkboxes
 * and shows them modally. After acceptance the answer comes from Respuesta; if the modal is not
 * accepted, Abre returns Cancelado.
 */
using System;
using System.Data;
using System.Windows;
using VelneMex.Controles;

namespace VelneMex.Relaciones
{
    /// <summary>
    ///     Interaction logic for RelacionPruAux.xaml
    /// </summary>
    public partial class RelacionPruAux
    {
        /// <summary>
        /// Abre produces Cancelado only when the modal is not accepted.
        /// </summary>
        public enum PruebasConfirmacion { Prueba, PruebaAux, Ambas, Cancelado };

        /// <summary>
        /// IsChecked is nullable, and null counts as unchecked. Both checked gives Ambas, one
        /// checked gives its own value, and neither checked also gives Ambas.
        /// </summary>
        public PruebasConfirmacion Respuesta
        {
            get
            {
                if (CheckPru.IsChecked == true && CheckPruAux.IsChecked == true)
                {
                    return PruebasConfirmacion.Ambas;
                }

                if (CheckPru.IsChecked == true)
                {
                    return PruebasConfirmacion.Prueba;
                }

                return CheckPruAux.IsChecked == true ? PruebasConfirmacion.PruebaAux : PruebasConfirmacion.Ambas;
            }
        }
        public RelacionPruAux()
        {
            InitializeComponent();
            Loaded += RelacionPruAux_Loaded;
        }

        public static PruebasConfirmacion Abre(
            DataRowView drReC,
            DataRow drReT)
        {
            var f = new RelacionPruAux();

            // The aux code is checked first, so a row with both codes empty returns Prueba.
            // Neither early return shows the dialog.
            if (drReC["ReCReECodeAux"] == DBNull.Value)
            {
                return PruebasConfirmacion.Prueba;
            }
            if (drReC["ReCReECode"] == DBNull.Value)
            {
                return PruebasConfirmacion.PruebaAux;
            }

            // Labels come from drReT when the caller supplies it, and otherwise from the same
            // columns on drReC.
            if (drReT != null)
            {
                f.CheckPru.Content = drReT["ReTLitPrueba"].ToString();
                f.CheckPruAux.Content = drReT["ReTLitAuxPrueba"].ToString();
            }
            else
            {
                f.CheckPru.Content = drReC["ReTLitPrueba"].ToString();
                f.CheckPruAux.Content = drReC["ReTLitAuxPrueba"].ToString();
            }

            return new BaseModal().Abre(
                       "Estado pruebas",
                       f,
                       null,
                       "Aceptar",
                       "Cancelar",
                       MahApps.Metro.IconPacks.PackIconMaterialKind.Check,
                       MahApps.Metro.IconPacks.PackIconMaterialKind.Close,
                       false,
                       false) == true ? f.Respuesta : PruebasConfirmacion.Cancelado;
        }


        private async void RelacionPruAux_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            base.Aceptar_Click(null, null);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            // Both boxes are cleared before closing; Abre still maps a modal that is not accepted
            // to Cancelado.
            CheckPru.IsChecked = false;
            CheckPruAux.IsChecked = false;
            base.Cancelar_Click(sender, e);
        }
    }
}
