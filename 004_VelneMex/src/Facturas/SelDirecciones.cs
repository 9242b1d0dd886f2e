/*
 * Wraps the address list in a modal picker whose result travels through the shared
 * DbCore.IdSeleccionado. Abre sets the address type in TabDirecciones.DrTCode before showing the
 * modal. It returns the chosen id only if accepting changed the shared value, and it restores the
 * old value afterwards. A double-click and the New button both end in the accept step.
 */
using System;
using System.Windows;

using VelneMex.Controles;
using static VelneMex.Controles.Base;
using MahApps.Metro.IconPacks;
using System.Windows.Controls;

namespace VelneMex.Facturas
{
    /// <summary>
    /// Interaction logic for SelDirecciones.xaml
    /// </summary>
    public partial class SelDirecciones : BaseControlModal
    {
        public bool ConNuevo = false;

        public SelDirecciones() : base()
        {
            InitializeComponent();
            this.Loaded += SelAlumno_Loaded;
            // Routing the list's double-click here makes a double-click act like pressing accept.
            mBusDirecciones.EventoDblClick = EventoDblClick;
        }

        void SelAlumno_Loaded(object sender, RoutedEventArgs e)
        {
            BaseModal.ConFoto = false;
        }

        public override void Nuevo_Click(object sender, RoutedEventArgs e)
        {
            Guid NvId = AddDirecciones.Abre(TabDirecciones.DrTCode);
            // A cancelled or unchanged creation yields Guid.Empty and nothing further happens.
            // Otherwise the new address is accepted at once as the selection.
            if (NvId != Guid.Empty)
            {
                DbCore.IdSeleccionado = NvId;
                Aceptar_Click(sender, null);
            }
        }

        void EventoDblClick(object sender, EventArgs e)
        {
            Aceptar_Click(sender, null);
        }

        public override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            await mBusDirecciones.Buscar();
        }

        public static Guid Abre(Direcciones.DireccionTipos DrTCode, bool ConNuevo = false)
        {
            Guid IdOriginal = DbCore.IdSeleccionado;
            try
            {
                var ctrlAdd = new SelDirecciones();
                
                // The list's searches and buttons read this shared type, so it is set before the
                // modal is opened.
                TabDirecciones.DrTCode = DrTCode;
                ctrlAdd.ConNuevo = ConNuevo;
                if (new BaseModal { ConFoto = true }.Abre("Selección de " + DrTCode.ToString().Replace('_', ' '), 
                    ctrlAdd, 
                    ConBtnNuevo: true) == true)
                {
                    if (IdOriginal != DbCore.IdSeleccionado)
                        return DbCore.IdSeleccionado;
                    else
                        return Guid.Empty;
                }
                else
                    return Guid.Empty;
            }
            finally
            {
                DbCore.IdSeleccionado = IdOriginal;
            }
        }
    }
}
