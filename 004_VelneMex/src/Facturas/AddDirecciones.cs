/*
 * Opens a modal form for a new address and hands its id back through the shared
 * DbCore.IdSeleccionado. The embedded Direcciones1 control gets a fresh Guid when the form is
 * built. Accepting saves the address and publishes that Guid, and Abre reads the change and then
 * puts back the prior shared value.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Facturas
{
    /// <summary>
    /// Interaction logic for AddDirecciones.xaml
    /// </summary>
    public partial class AddDirecciones : BaseControlModal
    {
        public bool ConNuevo = false;

        public AddDirecciones() : base()
        {
            InitializeComponent();
            this.Loaded += SelAlumno_Loaded;
            Direcciones1.DirId = Guid.NewGuid();
        }

        void SelAlumno_Loaded(object sender, RoutedEventArgs e)
        {
            BaseModal.ConFoto = false;
        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // A failed save skips both publishing the id and the base accept step.
            if (!Direcciones1.GrabaDireccion()) return;
            DbCore.IdSeleccionado = Direcciones1.DirId;
            base.Aceptar_Click(sender, e);
        }

        public static Guid Abre(Direcciones.DireccionTipos DrTCode)
        {
            Guid IdOriginal = DbCore.IdSeleccionado;
            try
            {
                var ctrlAdd = new AddDirecciones();

                if (new BaseModal { ConFoto = false }.Abre("Nuevo " + DrTCode.ToString().Replace('_', ' '), ctrlAdd, ConBtnBuscar: false) == true)
                {
                    // An unchanged shared id means no new address was published, so Guid.Empty
                    // signals that there is no result.
                    if (IdOriginal != DbCore.IdSeleccionado) return DbCore.IdSeleccionado;
                    else return Guid.Empty;
                }
                else return Guid.Empty;
            }
            finally
            {
                DbCore.IdSeleccionado = IdOriginal;
            }
        }
    }
}
