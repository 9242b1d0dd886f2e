/*
 * Shows the movements for the record currently selected in DbCore inside a modal dialog. The
 * static Abre method builds the control, loads it with that id and passes it to a new BaseModal.
 * When the control loads, it turns off the photo and hides the cancel button.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Alumnos
{
    /// <summary>
    /// Lógica de interacción para MovimientosAlumno.xaml
    /// </summary>
    public partial class MovimientosAlumno : BaseControlModal
    {

        public MovimientosAlumno()
        {
            InitializeComponent();
            // The modal settings are applied on Loaded, after the control is attached, not in the
            // constructor.
            Loaded += MovimientosAlumno_Loaded;
        }

        private void MovimientosAlumno_Loaded(object sender, RoutedEventArgs e)
        {
            BaseModal.ConFoto = false;
            // Hidden keeps the button's layout space, unlike Collapsed.
            BaseModal.BtnCancelar.Visibility = Visibility.Hidden;
        }

        public static void Abre()
        {
            MovimientosAlumno ctrl = new MovimientosAlumno();
            // The data loads before the modal opens, so it is there on first display.
            ctrl.MovimientosAlumno1.CargaCliId(DbCore.IdSeleccionado);
            BaseModal modal = new BaseModal() { ConFoto = false};
            modal.Abre("Movimientos", ctrl, null, "Aceptar", "Cancelar", MahApps.Metro.IconPacks.PackIconMaterialKind.TransitConnectionVariant,
                        MahApps.Metro.IconPacks.PackIconMaterialKind.InformationVariant, false, false, true);
            // This runs once modal.Abre returns and passes null to the same loader.
            ctrl.MovimientosAlumno1.CargaCliId(null);
        }
    }
}
