/*
 * Tab for teachers that reuses the Usuarios pages and photo table but sets the shared
 * SoloProfesores flag. It leaves out the sections and time-control pages that TabUsuarios adds.
 */
using VelneMex.Controles;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    class TabProfesores : BaseTab
    {
        public TabProfesores()
        {
            Foto.ImaTabla = "Usuarios";

            // The flag is set before AddBase so SegUsuarios reads true. Building a TabUsuarios
            // later resets it to false.
            TabUsuarios.SoloProfesores = true;
            Titulo = "Profesores";
            AddBase("Listado", typeof(BusUsuarios), false);
            AddBase("Detalles", typeof(DetUsuarios), false);
            AddBase("Vehículos", typeof(DetUsuariosVehiculos), false);
            AddBase("Horarios", typeof(DetUsuariosHorarios), false);
            AddBase("Laboral excepcional", typeof(DetUsuariosLaboral), false);
            AddBase("Seguimientos", typeof(SegUsuarios), false);
            AddBase("Documentos", typeof(DocUsuarios), false);
        }
    }
}
