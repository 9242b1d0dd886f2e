/*
 * Tab for all users, listing nine Usuarios pages including sections and time control. Its
 * constructor clears the shared SoloProfesores flag that TabProfesores sets.
 */
namespace VelneMex.TablasMaestras
{
    class TabUsuarios : Controles.BaseTab
    {
        /// <summary>
        /// Static, so every tab shares one value, and SegUsuarios reads it when constructed.
        /// </summary>
        public static bool SoloProfesores = false;

        public TabUsuarios()
        {
            Foto.ImaTabla = "Usuarios";
            // Without this reset, a SegUsuarios built here would keep Profesores privileges left
            // by an earlier TabProfesores.
            SoloProfesores = false;
            Titulo = "Usuarios Profesores";

            AddBase("Listado", typeof(BusUsuarios), false);
            AddBase("Detalles", typeof(DetUsuarios), false);
            AddBase("Secciones permitidas", typeof(DetUsuariosSecciones), false);
            AddBase("Vehículos", typeof(DetUsuariosVehiculos), false);
            AddBase("Horarios", typeof(DetUsuariosHorarios), false);
            AddBase("Laboral excepcional", typeof(DetUsuariosLaboral), false);
            AddBase("Seguimientos", typeof(SegUsuarios), false);
            AddBase("Documentos", typeof(DocUsuarios), false);
            AddBase("Control horario", typeof(ControlHorario), false);
        }
    }
}
