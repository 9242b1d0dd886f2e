using System;
using System.Windows;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using MahApps.Metro.IconPacks;

namespace VelneMex.Alumnos
{
    /// <summary>
    /// Lógica de interacción para SelAlumno.xaml
    /// </summary>
    public partial class SelAlumno : BaseControlModal
    {
        public SelAlumno()
        {
            InitializeComponent();
            this.Loaded += SelAlumno_Loaded;
            mBusAlumnos.EventoDblClick = EventoDblClick;
        }

        private void SelAlumno_Loaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Al hacer doble click en la pantalla selecciona alumno.
        /// </summary>
        private void EventoDblClick(object sender, EventArgs e)
        {
            // Double click goes through the same path as the accept button.
            Aceptar_Click(sender,null);
        }
 
        public override void Buscar_Click(object sender, RoutedEventArgs e)
        {
            mBusAlumnos.Buscar();
        }


        /// <summary>
        /// Abre la pantalla de selección de alumno, recibe los siguientes parámetros:
        /// </summary>
        /// <param name="PTiCode">PTiCode = cve de school activo | 0 para todos | -1 El código del school del usuario.</param>
        public static Guid Abre(int PTiCode=-1)
        {
            // The caller's current selection is saved so it can be put back on every exit; the
            // result is read from DbCore.IdSeleccionado before the finally block restores it.
            Guid idActual = DbCore.IdSeleccionado;
            try
            {
                SelAlumno s = new SelAlumno();
                s.mBusAlumnos.PTiCode = PTiCode;
                // Only an accepted dialog that also changed the selection returns a student;
                // accepting without picking a new one yields Guid.Empty, the same as cancelling.
                if (new BaseModal { ConFoto = true }.Abre("Selección de alumno", s,
                                                          null, "Aceptar", "Cancelar", MahApps.Metro.IconPacks.PackIconMaterialKind.Search,
                                                          MahApps.Metro.IconPacks.PackIconMaterialKind.AccountMultiple) == true &&
                     idActual != DbCore.IdSeleccionado)
                {
                    return DbCore.IdSeleccionado;
                }
                else
                {
                    return Guid.Empty;
                }
            }
            finally
            {
                // Runs even when the dialog throws, so opening the selector never leaves the
                // shared selection changed.
                DbCore.IdSeleccionado = idActual;
            }
        }

    }
}
