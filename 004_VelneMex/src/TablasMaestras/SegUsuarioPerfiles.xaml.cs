/*
 * Follow-up view for UsuarioPerfiles, set through the static DocTabla shared by every
 * BaseSeguimiento.
 */
namespace VelneMex.TablasMaestras
{
	class SegUsuarioPerfiles : Documentos.BaseSeguimiento
	{
		public SegUsuarioPerfiles()
        {
            Documentos.BaseSeguimiento.DocTabla = "UsuarioPerfiles";
		}
	}
}
