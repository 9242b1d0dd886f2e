using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dal;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region Chat

        /// <summary>
        /// Mensajes privados a @UsuId posteriores a su última respuesta a quien los envió (C es el mensaje).
        /// </summary>
        private const string ChatSinResponder = " C.ChaDesUsuId = @UsuId AND C.ChaFecha > ISNULL((SELECT MAX(R.ChaFecha) FROM Chat AS R WHERE R.ChaUsuId = @UsuId AND R.ChaDesUsuId = C.ChaUsuId), '19000101')";

        private const string ChatCampos = "SELECT C.ChaId, C.ChaFecha, C.ChaUsuId, C.ChaDesUsuId, C.ChaMensaje, U._UsuIdentificador FROM Chat AS C LEFT OUTER JOIN vistaUsuarios AS U ON U.UsuId = C.ChaUsuId";

        /// <summary>Mensajes de la sala común (sin destinatario) desde la fecha, del más antiguo al más nuevo.</summary>
        public Task<DataTable> getChatComun(DateTime Desde)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Desde", Desde);
            return db.SqlSelectDTAsync(ChatCampos + " WHERE C.ChaDesUsuId IS NULL AND C.ChaFecha >= @Desde ORDER BY C.ChaFecha");
        }

        /// <summary>Conversación privada entre el usuario actual y UsuId desde la fecha, del más antiguo al más nuevo.</summary>
        public Task<DataTable> getChatUsuario(DateTime Desde, Guid UsuId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Desde", Desde);
            db.AddParam("@Yo", UsuIdSeleccionada);
            db.AddParam("@UsuId", UsuId);
            return db.SqlSelectDTAsync(ChatCampos + " WHERE C.ChaFecha >= @Desde AND ((C.ChaUsuId = @Yo AND C.ChaDesUsuId = @UsuId) OR (C.ChaUsuId = @UsuId AND C.ChaDesUsuId = @Yo)) ORDER BY C.ChaFecha");
        }

        /// <summary>
        /// Los Top últimos mensajes que ve el usuario (comunes y suyos), del más nuevo al más antiguo; ChatComun cuenta
        /// los comunes de otros posteriores a FechaLectura y ChatUsuario los privados que aún no ha respondido.
        /// </summary>
        public Task<getChatPrincipalRespuesta> getChatPrincipal(int Top, DateTime FechaLectura)
        {
            Guid yo = UsuIdSeleccionada;
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@Top", Top);
                db.AddParam("@UsuId", yo);
                DataTable dt = db.SqlSelectDT(ChatCampos.Replace("SELECT ", "SELECT TOP (@Top) ") + " WHERE C.ChaDesUsuId IS NULL OR C.ChaDesUsuId = @UsuId OR C.ChaUsuId = @UsuId ORDER BY C.ChaFecha DESC");
                db.AddParam("@UsuId", yo);
                db.AddParam("@FechaLectura", FechaLectura);
                int comun = Convert.ToInt32(db.SqlOneField("SELECT COUNT(*) FROM Chat WHERE ChaDesUsuId IS NULL AND ChaUsuId <> @UsuId AND ChaFecha > @FechaLectura"));
                db.AddParam("@UsuId", yo);
                int usuario = Convert.ToInt32(db.SqlOneField("SELECT COUNT(*) FROM Chat AS C WHERE" + ChatSinResponder));
                return new getChatPrincipalRespuesta { dt = dt, ChatComun = comun, ChatUsuario = usuario };
            });
        }

        /// <summary>Graba un mensaje del usuario actual; DesUsuId vacío lo deja en la sala común.</summary>
        public int addChat(string Mensaje, Guid DesUsuId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("ChaId", Guid.NewGuid());
            db.AddParam("ChaFecha", Ahora.Now);
            db.AddParam("ChaUsuId", UsuIdSeleccionada);
            db.AddParam(DesUsuId != Guid.Empty, "ChaDesUsuId", DesUsuId);
            db.AddParam("ChaMensaje", Mensaje);
            return db.SqlInsert("Chat");
        }

        /// <summary>Usuarios activos, salvo el actual, con Chat (mensajes suyos sin responder) y Conectado.</summary>
        public Task<DataTable> getChatUsuariosConexiones()
        {
            return ChatUsuarios(null);
        }

        /// <summary>
        /// Como getChatUsuariosConexiones, solo los usuarios cuyo perfil tiene el privilegio PriCode marcado
        /// en la columna del tipo (Tipo, nombre de TiposPrivilegio).
        /// </summary>
        public Task<DataTable> getChatUsuariosConexionesPrivilegios(string PriCode, string Tipo)
        {
            Enum.TryParse(Tipo, out TiposPrivilegio t);
            return ChatUsuarios(PriCode, Privilegios.ColumnaPrivilegio(t));
        }

        private async Task<DataTable> ChatUsuarios(string PriCode, string Columna = null)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@UsuId", UsuIdSeleccionada);
            string sql = "SELECT U.UsuId, U._UsuIdentificador, CAST(CASE WHEN EXISTS (SELECT 1 FROM Chat AS C WHERE C.ChaUsuId = U.UsuId AND" + ChatSinResponder + ") THEN 1 ELSE 0 END AS bit) AS Chat"
                + " FROM vistaUsuarios AS U WHERE U.UsuActivo = 1 AND U.UsuId <> @UsuId";
            if (PriCode != null)
            {
                sql += " AND U.UsuUsPId IN (SELECT UPPUsPId FROM UsuarioPerfilPrivilegios WHERE UPPPriCode = @PriCode AND " + Columna + " = 1)";
                db.AddParam("@PriCode", PriCode);
            }
            DataTable dt = await db.SqlSelectDTAsync(sql + " ORDER BY U._UsuIdentificador");
            HashSet<Guid> conectados = new HashSet<Guid>();
            try
            {
                DataTable con = await BaseWS.WS.getInicioConexionesAsync(BBDD);
                if (con.Columns.Contains("LogUsuId"))
                    foreach (DataRow r in con.Rows) if (r["LogUsuId"] is Guid g) conectados.Add(g);
            }
            catch (Exception)
            {
                // Sin servidor no se sabe quién está conectado: todos figuran desconectados.
            }
            dt.Columns.Add("Conectado", typeof(bool));
            foreach (DataRow r in dt.Rows) r["Conectado"] = conectados.Contains((Guid)r["UsuId"]);
            return dt;
        }

        #endregion

        #region Privilegios

        /// <summary>Peticiones de privilegio en espera dirigidas al usuario actual, de UsuId (vacío: de cualquiera), la más reciente primero.</summary>
        public Task<DataTable> getPeticionPrivilegios(Guid UsuId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@DesUsuId", UsuIdSeleccionada);
            db.AddParam("@Resultado", "En espera");
            string sql = "SELECT * FROM PeticionPrivilegios WHERE PPrDesUsuId = @DesUsuId AND PPrResultado = @Resultado";
            if (UsuId != Guid.Empty)
            {
                sql += " AND PPrUsuId = @UsuId";
                db.AddParam("@UsuId", UsuId);
            }
            return db.SqlSelectDTAsync(sql + " ORDER BY PPrFecha DESC");
        }

        /// <summary>Fila del privilegio, o null si no existe.</summary>
        public async Task<DataRow> GetRowPrivilegios(string PriCode)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@PriCode", PriCode);
            DataTable dt = await db.SqlSelectDTAsync("SELECT * FROM Privilegios WHERE PriCode = @PriCode");
            return dt.Rows.Count == 0 ? null : dt.Rows[0];
        }

        /// <summary>Nombre del privilegio; el código si no tiene nombre.</summary>
        public Task<string> GetNombrePrivilegios(string PriCode)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@PriCode", PriCode);
                object v = db.SqlOneField("SELECT PriNombre FROM Privilegios WHERE PriCode = @PriCode");
                return v == null || v is DBNull ? PriCode : v.ToString();
            });
        }

        /// <summary>Identificador del alumno seleccionado (IdSeleccionado); vacío si no hay ninguno.</summary>
        public Task<string> getNombreIdentificador()
        {
            Guid id = IdSeleccionado;
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@CliId", id);
                object v = db.SqlOneField("SELECT _CliIdentificador FROM vistaClientes WHERE CliId = @CliId");
                return v == null || v is DBNull ? string.Empty : v.ToString();
            });
        }

        #endregion

        #region Huellas

        /// <summary>Si el registro HueOrigenId de la tabla HueTabla tiene una huella activa.</summary>
        public bool HayHuellaHueOrigenId(Guid HueOrigenId, string HueTabla)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@HueOrigenId", HueOrigenId);
            db.AddParam("@HueTabla", HueTabla);
            return Convert.ToInt32(db.SqlOneField("SELECT COUNT(*) FROM Huellas WHERE HueOrigenId = @HueOrigenId AND HueTabla = @HueTabla AND HueActivo = 1")) > 0;
        }

        /// <summary>Huellas activas de usuarios y alumnos activos: Id (el del usuario o alumno), HueTabla, HueTemplateStr y NombreCompleto.</summary>
        public DataTable getUsuariosActivosHuellaAsync()
        {
            return CreateDbAccess(false).SqlSelectDT(
                "SELECT H.HueOrigenId AS Id, H.HueTabla, H.HueTemplateStr, U._UsuIdentificador AS NombreCompleto FROM Huellas AS H INNER JOIN vistaUsuarios AS U ON U.UsuId = H.HueOrigenId"
                + " WHERE H.HueTabla = 'Usuarios' AND H.HueActivo = 1 AND U.UsuActivo = 1"
                + " UNION ALL SELECT H.HueOrigenId, H.HueTabla, H.HueTemplateStr, C._CliIdentificador FROM Huellas AS H INNER JOIN vistaClientes AS C ON C.CliId = H.HueOrigenId"
                + " WHERE H.HueTabla = 'Clientes' AND H.HueActivo = 1 AND C.CliActivo = 1");
        }

        /// <summary>
        /// Entrada o salida por huella en la tabla HueTabla + "Registros", cuyas columnas llevan el prefijo de las dos
        /// primeras letras más "R" (UsuariosRegistros: UsRId, UsRUsuId, UsROrigen, UsRFAlta, UsREntrada).
        /// </summary>
        public int SetRecord(string HueTabla, Guid Id, bool Entrada, DateTime Fecha)
        {
            string p = HueTabla.Substring(0, 2) + "R";
            IDbAccess db = CreateDbAccess(false);
            db.AddParam(p + "Id", Guid.NewGuid());
            db.AddParam(p + HueTabla.Substring(0, 3) + "Id", Id);
            db.AddParam(p + "Origen", "Huella VelneMex");
            db.AddParam(p + "FAlta", Fecha);
            db.AddParam(p + "Entrada", Entrada);
            return db.SqlInsert("[" + HueTabla + "Registros]");
        }

        #endregion

        #region Imágenes

        /// <summary>
        /// Imagen del registro ImaOrigenId de la tabla ImaTabla, o null. Imagenes guarda una sola copia, así que Peque
        /// (miniatura) lee la misma.
        /// </summary>
        public Task<byte[]> GetImagen(string ImaTabla, Guid ImaOrigenId, bool Peque)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@ImaTabla", ImaTabla);
                db.AddParam("@ImaOrigenId", ImaOrigenId);
                return db.SqlOneField("SELECT ImaImagen FROM Imagenes WHERE ImaTabla = @ImaTabla AND ImaOrigenId = @ImaOrigenId") as byte[];
            });
        }

        /// <summary>Guarda (o reemplaza) la imagen del registro.</summary>
        public Task<int> SetImagen(string ImaTabla, Guid ImaOrigenId, byte[] Imagen)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@ImaTabla", ImaTabla);
                db.AddParam("@ImaOrigenId", ImaOrigenId);
                db.AddParam("@ImaImagen", (object)Imagen ?? DBNull.Value, SqlDbType.VarBinary);
                return db.SqlExecNonQuery("IF EXISTS (SELECT 1 FROM Imagenes WHERE ImaTabla = @ImaTabla AND ImaOrigenId = @ImaOrigenId)"
                    + " UPDATE Imagenes SET ImaImagen = @ImaImagen WHERE ImaTabla = @ImaTabla AND ImaOrigenId = @ImaOrigenId"
                    + " ELSE INSERT INTO Imagenes (ImaId, ImaTabla, ImaOrigenId, ImaImagen) VALUES (NEWID(), @ImaTabla, @ImaOrigenId, @ImaImagen)");
            });
        }

        public Task<int> DelImagen(string ImaTabla, Guid ImaOrigenId)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@ImaTabla", ImaTabla);
                db.AddParam("@ImaOrigenId", ImaOrigenId);
                return db.SqlExecNonQuery("DELETE FROM Imagenes WHERE ImaTabla = @ImaTabla AND ImaOrigenId = @ImaOrigenId");
            });
        }

        #endregion
    }
}
