using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace TorleLio
{
    /// <summary>
    /// Tipos de privilegio por los que se pregunta a Privilegios.GetPrivilegio.
    /// </summary>
    public enum TiposPrivilegio
    {
        Normal, Privado, Acceder, Acceso, Ver, Visualizar, Visibilidad, NoVer, Barra, Lectura, Leer, soloLectura,
        Consulta, Consultar, Escritura, Edicion, Edición, Editar, Modificar, Modificacion, ModificarExtendido,
        Alta, Add, Anadir, Nuevo, Crear, Anotar, GrabarO, Baja, Borrar, Delete, Eliminar, Imprimir,
        CompletoSinAdmin, RestringePorSeccion
    }

    /// <summary>
    /// Configuración de la autoescuela (tabla CfgVal: CfgClave, CfgValor) y privilegios del usuario.
    /// </summary>
    public class Privilegios
    {
        private readonly Dictionary<string, string> config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Acceso a datos del que cuelga; lo asigna ConServer al crearse con el dbAccess.</summary>
        internal dbAccess Db;

        public Guid UsuId => Db?.UsuIdSeleccionada ?? Guid.Empty;

        /// <summary>Carga la configuración.</summary>
        public async Task Inicia()
        {
            DataTable dt = await Task.Run(() =>
            {
                Dal.IDbAccess db = Db.CreateDbAccess(false);
                db.AddSql("SELECT CfgClave, CfgValor FROM CfgVal WHERE CfgClave IS NOT NULL");
                return db.SqlSelectDT();
            });
            lock (config)
            {
                config.Clear();
                foreach (DataRow dr in dt.Rows) config[dr["CfgClave"].ToString()] = dr["CfgValor"] is DBNull ? string.Empty : dr["CfgValor"].ToString();
            }
        }

        /// <summary>Valor de configuración ("" si no existe); con Refresca se lee de la base de datos.</summary>
        public string GetConfig(string Clave, bool Refresca = false)
        {
            if (Refresca)
            {
                Dal.IDbAccess db = Db.CreateDbAccess(false);
                db.AddSql("SELECT CfgValor FROM CfgVal WHERE CfgClave = @CfgClave");
                db.AddParam("CfgClave", Clave);
                object v = db.SqlOneField();
                lock (config) config[Clave] = v == null || v is DBNull ? string.Empty : v.ToString();
            }
            lock (config) return config.TryGetValue(Clave, out string r) ? r : string.Empty;
        }

        public int GetConfigInt(string Clave, bool Refresca = false)
        {
            return int.TryParse(GetConfig(Clave, Refresca), out int r) ? r : 0;
        }

        /// <summary>Guarda el valor (null lo vacía) en la base de datos y en memoria. Nivel no se guarda: CfgVal no tiene columna conocida para él.</summary>
        public void SetConfig(string Clave, string Valor, int Nivel = 0)
        {
            Dal.IDbAccess db = Db.CreateDbAccess(false);
            db.AddParam("CfgClave", Clave);
            db.AddParam("CfgValor", (object)Valor ?? DBNull.Value);
            db.SqlUpdateInsert("CfgVal", "CfgClave = @CfgClave");
            lock (config) config[Clave] = Valor ?? string.Empty;
        }

        private Guid usuPrivilegios = Guid.Empty;
        private DataTable privilegios;

        /// <summary>
        /// Si el perfil del usuario tiene el privilegio (tabla UsuarioPerfilPrivilegios, la que edita la
        /// pantalla de perfiles): alta, baja y edición tienen su marca; el resto de tipos, la de visualizar.
        /// </summary>
        public bool GetPrivilegio(string PriCode, TiposPrivilegio Tipo)
        {
            if (Db == null || UsuId == Guid.Empty) return false;
            lock (config)
            {
                if (privilegios == null || usuPrivilegios != UsuId)
                {
                    Dal.IDbAccess db = Db.CreateDbAccess(false);
                    db.AddParam("UsuId", UsuId);
                    privilegios = db.SqlSelectDT("SELECT U.UPPPriCode, U.UPPVisualizar, U.UPPEditar, U.UPPNuevo, U.UPPBaja FROM UsuarioPerfilPrivilegios AS U INNER JOIN Usuarios ON UsuUsPId = U.UPPUsPId WHERE UsuId = @UsuId");
                    usuPrivilegios = UsuId;
                }
                DataRow fila = privilegios.Select().FirstOrDefault(r => string.Equals(r["UPPPriCode"].ToString(), PriCode, StringComparison.OrdinalIgnoreCase));
                return fila != null && true.Equals(fila[ColumnaPrivilegio(Tipo)]);
            }
        }

        internal static string ColumnaPrivilegio(TiposPrivilegio Tipo)
        {
            switch (Tipo)
            {
                case TiposPrivilegio.Alta: case TiposPrivilegio.Add: case TiposPrivilegio.Anadir: case TiposPrivilegio.Nuevo:
                case TiposPrivilegio.Crear: case TiposPrivilegio.Anotar: case TiposPrivilegio.GrabarO:
                    return "UPPNuevo";
                case TiposPrivilegio.Baja: case TiposPrivilegio.Borrar: case TiposPrivilegio.Delete: case TiposPrivilegio.Eliminar:
                    return "UPPBaja";
                case TiposPrivilegio.Escritura: case TiposPrivilegio.Edicion: case TiposPrivilegio.Edición: case TiposPrivilegio.Editar:
                case TiposPrivilegio.Modificar: case TiposPrivilegio.Modificacion: case TiposPrivilegio.ModificarExtendido:
                    return "UPPEditar";
                default:
                    return "UPPVisualizar";
            }
        }
    }
}
