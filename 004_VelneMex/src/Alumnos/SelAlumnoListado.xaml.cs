/*
 * Shows the listing control, set up with invoice filters, inside a modal without a photo, and
 * returns the text the control produces on accept, or null on cancel.
 */
using System.Windows;
using VelneMex.Controles;

namespace VelneMex.Alumnos
{
    public partial class SelAlumnoListado
    {
        /// <summary>
        /// Starts empty, so a modal closed without either button still returns an empty string
        /// rather than null.
        /// </summary>
        public string Respuesta { get; set; } = string.Empty;

        public SelAlumnoListado()
        {
            InitializeComponent();

            mBusListado.InitFiltrosFacturas();

            Loaded += SelAlumnoListado_Loaded;
        }

        private void SelAlumnoListado_Loaded(object sender, RoutedEventArgs e)
        {
           

        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // Respuesta is stored before the base handler runs.
            Respuesta = mBusListado.BtnAceptar_Listado();
            
            base.Aceptar_Click(null, null);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            Respuesta = null;

            base.Cancelar_Click(null, null);
        }

        public static string Abre()
        {
            var us = new SelAlumnoListado();
            var res = new BaseModal() {
                ConFoto = false
            }.Abre("Filtro facturas", us);

            // Both paths read Respuesta, so the outcome depends on which button set it, not on the
            // dialog result.
            if (res == true)
            {
                return us.Respuesta;
            }

            return us.Respuesta;
        }
    }
}
