/*
 * Builds the follow-ups tab, a photo-less BaseTab with listing and details views; its static
 * Abierto flag is set while an instance is loaded.
 */
using System;
using VelneMex.Controles;
using VelneMex.Principal;

namespace VelneMex.Documentos
{
    class TabSeguimientos : BaseTab
    {
        public static bool Abierto;
        public static bool Avisos;
        /// <summary>
        /// Captured at construction so unloading restores the shared selection that was current
        /// when the tab was created.
        /// </summary>
        Guid TempIdSeleccionado = Controles.Base.DbCore.IdSeleccionado;

        public TabSeguimientos()
        {
            Avisos = false;
            Abierto = true;
            Unloaded += (b, c) =>
            {
                Controles.Base.DbCore.IdSeleccionado = TempIdSeleccionado;
                Abierto = false;
                // Abierto is cleared first, so the delayed main-menu refresh runs after the tab is
                // marked closed.
                Controles.Base.LanzaEnOtroHilo(500, (d, e) =>
                {
                    MenuPrincipal.Current.EstadoSeguimientos();
                }
                );
            };
            ConFoto = false;

            Titulo = "Seguimientos";
            AddBase("Listado", typeof(BusSeguimientos), false);
            AddBase("Detalles", typeof(DetSeguimientos), false);
        }
    }
}
