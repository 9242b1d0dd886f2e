/*
 * Follow-up page for Usuarios that uses Profesores privileges when TabUsuarios.SoloProfesores is
 * set at construction.
 */
namespace VelneMex.TablasMaestras
{
    class SegUsuarios : Documentos.BaseSeguimiento
    {
        public SegUsuarios()
        {
            DocTabla = "Usuarios";
            if (TabUsuarios.SoloProfesores)
            {
                PrivilegiosTabla = "Profesores";
            }
        }
    }
}
