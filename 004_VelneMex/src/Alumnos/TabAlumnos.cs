/*
 * Builds the student record tab. The constructor registers each sub-page with AddBase under its
 * caption. Abrir creates the tab and adds it to the main window's navigation with the selected id.
 * When a tab name is given, the tab skips the search list and opens on that page. CambioTab
 * records once per selected client that the client was consulted, whenever a page other than
 * Listado is shown.
 */
using TorleLio;
using Dal;
using VelneMex.Controles;
using VelneMex.Dnis;
using System;
using System.Data.SqlClient;
using System.Windows;
using static VelneMex.Controles.Base;








namespace VelneMex.Alumnos
{
    class TabAlumnos : BaseTab
    {
        /// <summary>
        /// Last client recorded as consulted. Starting at Guid.Empty makes the first non-list page
        /// record the selected client.
        /// </summary>
        Guid ClienteConsultado = Guid.Empty;
        public TabAlumnos(string NombreTab = "")
        {
            Foto.ImaTabla = "Clientes";
            EspecialClientes = true;
            Titulo = "Ficha del alumno";
            // With no tab name, the Listado search page is added. With a name, ConBusqueda is
            // switched off and Listado is not added.
            if (NombreTab == string.Empty)
                AddBase("Listado", typeof(BusAlumnos), false);
            else
                ConBusqueda = false;

            AddBase("Detalles", typeof(DatosPersonales), false);
            AddBase("Tarifas", typeof(Tarifa), false);
            AddBase("Ficha económica", typeof(FichaEconomica), false);
            // The Vales page is added only when DbCore.IsSinVales is false.
            if (!DbCore.IsSinVales)
                AddBase("Vales", typeof(Vales), false);
            AddBase("Clases", typeof(Clases), false);
            AddBase("Disponibilidad", typeof(Disponibilidad), false);
            AddBase("Lista de espera", typeof(Espera), false);
            AddBase("Exámenes y cursos", typeof(Relaciones), false);
            AddBase("Pruebas de aptitud", typeof(Solicitud), false);
            AddBase("Traslado expediente", typeof(Traslado), false);
            AddBase("Caducidades", typeof(Caducado), false);
            AddBase("Consultado por", typeof(Consultado), false);
            AddBase("Seguimientos", typeof(SegAlumnos), false);
            AddBase("Documentos", typeof(DocAlumnos), false);
            AddBase("Asignación profes", typeof(AsignacionPrf), true);
            AddBase("Representante", typeof(Representante), true);
            AddBase("Datos facturación", typeof(DatosFacturas), true);
            AddBase("Facturas", typeof(Facturas), false);
            AddBase("Recibos", typeof(Recibos), false);
            AddBase("TuAutoescuela.Net", typeof(TuAutoescuela), false);
            AddBase("Control horario", typeof(ControlHorario), false);
            if (NombreTab != string.Empty)
                TabInicial = GetnTab(NombreTab);
        }

        public static void Abrir(string NombreTab, Guid idSel, object idSel_aux = null, EventHandler EventoRefreso = null)
        {
            TabAlumnos TabNavegador = new TabAlumnos(NombreTab);
            MainWindow.Current.FlyoutHerramientas.IsOpen = false;
            MainWindow.Current.AddNavegacion(TabNavegador, true, idSel, idSel_aux);
            // On Unloaded, EventoRefreso is called with the tab as sender, through LanzaEnOtroHilo
            // with 100 passed.
            if (EventoRefreso != null)
            {
                // si me pasan un EventHandler es el evento a disparar al cerrar la alumno de nuevo
                TabNavegador.Unloaded += (b, c) =>
                {
                    LanzaEnOtroHilo(100, (d, e) => EventoRefreso(TabNavegador, new EventArgs()));
                };
            }
        }

        protected override void CambioTab(string NombreTab)
        {
            // Comparing against ClienteConsultado keeps SetClienteConsultado from repeating while
            // paging through one client. In ModoInvisible nothing is recorded.
            if (NombreTab != "Listado" && ClienteConsultado != DbCore.IdSeleccionado && !DbCore.ModoInvisible)
            {
                ClienteConsultado = DbCore.IdSeleccionado;
                DbCore.SetClienteConsultado();
            }
        }
    }
}
