using VelneMex.Controles;

namespace VelneMex.CaduTodos
{
    /// <summary>
    /// Caducidades de todos los alumnos de la sección (aptos, tasas, DNI, contratos, reconocimientos médicos, CirA12).
    /// </summary>
    class TabCaduTodos : BaseTab
    {
        public TabCaduTodos()
        {
            ConFoto = false;
            Titulo = "Caducidades";
            AddBase("Listado", typeof(BusCaduTodos));
        }
    }
}
