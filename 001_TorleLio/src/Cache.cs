using System;
using System.Threading.Tasks;
using Dal;

namespace TorleLio
{
    public class Cache
    {
        private System.Data.DataTable _dtSeccion;
        private System.Data.DataTable _dtUsuario;

        public Cache()
        {            
        }

        /// <summary>
        /// Being async void, callers cannot await this; drSeccion and drUsuario return null until
        /// their queries have finished, or if a query fails.
        /// </summary>
        public async void Inicia(dbAccess mdbAccess)//void nos pemite no tener que usar await,pero luego no te valdrá para Task
        {
            // Section query runs before the user query, each for the id currently selected in
            // mdbAccess.
            try
            {
                _dtSeccion = await mdbAccess.getTable(QuerysMarcajes.SeccionesOperario, mdbAccess.SecIdSeleccionada, string.Empty, string.Empty);
                _dtUsuario = await mdbAccess.getTable(QuerysMarcajes.Usuario, mdbAccess.UsuIdSeleccionada, string.Empty, string.Empty);
            }
            catch (Exception)
            {
                // Tables that were not loaded stay null; drSeccion and drUsuario then return null.
            }
        }   
        
        public System.Data.DataRow drSeccion
        {
            get
            {
                // Only the first row is used; an empty result gives null rather than an exception.
                if (_dtSeccion != null && _dtSeccion.Rows.Count > 0)
                {
                    return _dtSeccion.Rows[0];
                }

                return null;
            }
        }

        public System.Data.DataRow drUsuario
        {
            get
            {
                if (_dtUsuario != null && _dtUsuario.Rows.Count > 0)
                {
                    return _dtUsuario.Rows[0];
                }

                return null;
            }
        }      
    }
}
