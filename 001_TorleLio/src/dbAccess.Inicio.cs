using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dal;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region Inicio: sesión y bases locales

        /// <summary>Carpeta del ejecutable.</summary>
        public static string DirExe => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>Hay usuario identificado.</summary>
        public bool IsLogin => UsuIdSeleccionada != Guid.Empty;

        /// <summary>Acceso de superusuario: el usuario lleva delante "super" (lo comprueba AccesoSuperArgs) y lo valida el servicio.</summary>
        public async Task<WS.AccesoSuperRespuesta> AccesoSuper(string Usuario, string Password)
        {
            AccesoSuperArgs args = new AccesoSuperArgs { Command = Usuario, Parameters = Password };
            try
            {
                return await Task.Run(new Func<WS.AccesoSuperRespuesta>(args.ExecuteSuperAccess));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>Olvida la sesión (usuario, superusuario, conexión y selección) y las tablas en caché; la BBDD sigue elegida.</summary>
        public void Clear()
        {
            UsuIdSeleccionada = Guid.Empty;
            SecIdSeleccionada = Guid.Empty;
            LogIdSeleccionada = Guid.Empty;
            SUsIdSeleccionada = Guid.Empty;
            SUsParCodeSeleccionada = 0;
            IdSeleccionado = Guid.Empty;
            Dal.DbBase.ClearCacheDataTables();
            lock (cacheLock) dtCacheCliente = null;
        }

        private bool cacheEnable = true;

        /// <summary>Uso de las tablas en caché; cada cambio descarta lo guardado para que se relea de la base de datos.</summary>
        public bool CacheEnable
        {
            get { return cacheEnable; }
            set
            {
                cacheEnable = value;
                Dal.DbBase.ClearCacheDataTables();
                lock (cacheLock) dtCacheCliente = null;
            }
        }

        /// <summary>Cierra las conexiones abiertas (las del pool) para poder borrar o restaurar la base local.</summary>
        public void CloseDB()
        {
            System.Data.SqlClient.SqlConnection.ClearAllPools();
        }

        /// <summary>Borra la base local BBDD y su compañera (ArgumentHolder.Clean, por la instancia local de SQL Server).</summary>
        public Task<bool> BorraBBDDLocal(string BBDD)
        {
            return Task.Run(new Func<bool>(new ArgumentHolder { Path = BBDD }.Clean));
        }

        /// <summary>Restaura en el SQL Server local la BBDD con las copias Fichero y FicheroAux descargadas en DirAppData; Fecha pasa a ser la de la última sincronización.</summary>
        public Task<bool> RestauraBBDDLocal(string BBDD, string Fichero, string FicheroAux, DateTime Fecha)
        {
            return RestoreDatabaseAsync(BBDD, Fichero, FicheroAux, Fecha);
        }

        /// <summary>
        /// Autoescuelas instaladas en la máquina (Value y Display, su BBDD): las bases locales (.mdf de DirAppData,
        /// sin las compañeras _DLL) o, en modo servicio web, las apuntadas en configBBDD.
        /// </summary>
        public DataTable GetBBDDLocalNoAsync()
        {
            List<string> Nombres = new List<string>();
            if (EsSqlWS)
            {
                for (int n = 1; n <= 9; n++)
                {
                    string b = ConfigLocal.Read("configBBDD", "BBDD" + n, string.Empty, ConCheckSum.Si);
                    if (b != string.Empty && !Nombres.Contains(b)) Nombres.Add(b);
                }
            }
            else if (Directory.Exists(DirAppData))
            {
                Nombres = Directory.GetFiles(DirAppData, "*.mdf").Select(f => Path.GetFileNameWithoutExtension(f)).ToList();
                Nombres = Nombres.Where(n => !Nombres.Any(b => n.Equals(b + "_DLL", StringComparison.OrdinalIgnoreCase))).OrderBy(n => n).ToList();
            }
            DataTable dt = new DataTable("BBDD");
            dt.Columns.Add("Value", typeof(string));
            dt.Columns.Add("Display", typeof(string));
            foreach (string n in Nombres) dt.Rows.Add(n, n);
            return dt;
        }

        /// <summary>La primera autoescuela instalada; vacío si no hay ninguna.</summary>
        public Task<string> PrimerBBDDLocal()
        {
            return Task.Run(() =>
            {
                DataTable dt = GetBBDDLocalNoAsync();
                return dt.Rows.Count == 0 ? string.Empty : dt.Rows[0]["Value"].ToString();
            });
        }

        /// <summary>Usuarios activos con huella activa, para identificar en el login: HueTemplateStr, UsuId, UsuNombre y UsuLogin.</summary>
        public Task<DataTable> getUsuariosActivosGestion()
        {
            return CreateDbAccess(false).SqlSelectDTAsync("SELECT H.HueTemplateStr, U.UsuId, U.UsuNombre, U.UsuLogin FROM Huellas AS H INNER JOIN Usuarios AS U ON U.UsuId = H.HueOrigenId"
                + " WHERE H.HueTabla = 'Usuarios' AND H.HueActivo = 1 AND U.UsuActivo = 1");
        }

        #endregion

        #region Principal

        /// <summary>Vuelve a comunicar al servidor por el canal abierto la autoescuela y la conexión (LogId) de esta sesión.</summary>
        public async Task ActualizaEstadoServer()
        {
            if (HayBBDD) await ConServer.MessageSend(Str.Comandos.NombreAutoescuela + BBDD);
            if (LogIdSeleccionada != Guid.Empty) await ConServer.MessageSend(Str.Comandos.AsignaUsuario + LogIdSeleccionada.ToString());
        }

        /// <summary>Seguimientos con la alarma vencida (SegAvisar = 1 y SegAlarma ya pasada).</summary>
        public Task<int> CountBusSeguimientosAlarmas()
        {
            return Task.Run(() => Convert.ToInt32(CreateDbAccess(false).SqlOneField("SELECT COUNT(*) FROM Seguimientos WHERE SegAvisar = 1 AND SegAlarma <= GETDATE()")));
        }

        public Task<DataTable> GetCaducidades(DateTime pdDesde, DateTime pdHasta, ParamCaducidades poParam, bool pbMuestraDGT = false)
        {
            return GetCaducidadesTaskNoAsync(pdDesde, pdHasta, poParam, pbMuestraDGT);
        }

        /// <summary>Una noticia al azar (NotId, NotFecha, NotTitulo, NotTexto); null si no hay o es superusuario.</summary>
        public Task<DataRow> GetNoticias()
        {
            return GetRandomNewsAsync(false);
        }

        /// <summary>La fila de la autoescuela seleccionada (Autoescuelas: AutNombre, AutMsg...).</summary>
        public Task<DataTable> getAutoescuelaBBDD()
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@BBDD", BBDD);
            return db.SqlSelectDTAsync("SELECT * FROM Autoescuelas WHERE AutBBDD = @BBDD");
        }

        /// <summary>La fila del partner de la autoescuela seleccionada (Partners: ParAbreviatura, ParLogo...).</summary>
        public Task<DataTable> getPartnerBBDD()
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@BBDD", BBDD);
            return db.SqlSelectDTAsync("SELECT P.* FROM Partners AS P INNER JOIN Autoescuelas AS A ON A.AutParCode = P.ParCode WHERE A.AutBBDD = @BBDD");
        }

        /// <summary>Conexiones recientes a la autoescuela (LogFAlta, _SecIdentificador, _UsuIdentificador), del servicio.</summary>
        public Task<DataTable> getInicioConexiones()
        {
            return BaseWS.WS.getInicioConexionesAsync(BBDD);
        }

        public Task<DataRow> getLastRecord(Guid Id, string NombreTabla)
        {
            return Task.Run(() => getLastRecordNoAsync(Id, NombreTabla));
        }

        /// <summary>Tabla de pruebas del listado vacío (BusVacio): la de su Tabla, Horarios.</summary>
        public Task<DataTable> getTablePruebas()
        {
            return CreateDbAccess(false).SqlSelectDTAsync("SELECT * FROM Horarios");
        }

        public Task<int> GetSaldoSMS(string bbddm = "") => getSaldoSMS(bbddm);

        #endregion

        #region Controles

        /// <summary>Literales (LitLiteral) con su traducción al Idioma (TraTraduccion, nula si no la tiene), en ese orden.</summary>
        public Task<DataTable> GetTraducciones(string Idioma)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Idioma", Idioma);
            return db.SqlSelectDTAsync("SELECT L.LitLiteral, T.TraTraduccion FROM Literales AS L LEFT OUTER JOIN Traducciones AS T ON T.TraLitLiteral = L.LitLiteral AND T.TraIdioma = @Idioma");
        }

        /// <summary>Apunta un literal nuevo, aún sin traducir, si no estaba.</summary>
        public Task AddLiteral(string Literal)
        {
            return Task.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddParam("@Literal", Literal);
                db.SqlExecNonQuery("IF NOT EXISTS (SELECT 1 FROM Literales WHERE LitLiteral = @Literal) INSERT INTO Literales (LitLiteral) VALUES (@Literal)");
            });
        }

        public Task<DataTable> GetPobMunCodPos(int CodPos)
        {
            return Task.Run(() => GetPobMunCodPosNoAsync(CodPos));
        }

        /// <summary>Municipios (Value MunId, Display MunNombre) con alguna población del código postal.</summary>
        public Task<DataTable> getComboMunicipios(string CodPos)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CodPos", int.TryParse(CodPos, out int cp) ? cp : 0);
            return db.SqlSelectDTAsync("SELECT DISTINCT M.MunId AS Value, M.MunNombre AS Display FROM Municipios AS M INNER JOIN Poblaciones AS P ON P.PblMunId = M.MunId WHERE P.PblCodPos = @CodPos ORDER BY Display");
        }

        /// <summary>Si el registro seleccionado de la tabla es el de por defecto.</summary>
        public Task<bool> IsDefecto(string Tabla)
        {
            CodeLookup lookup = new CodeLookup { Owner = this, TableKey = Tabla, Prefix = SqlTextCatalog.ResolveString(-486807085) };
            return Task.Run(() => bool.TryParse(lookup.ResolveCode(), out bool b) && b);
        }

        /// <summary>Hace del registro seleccionado el de por defecto entre los del filtro.</summary>
        public Task defSeleccionado(string Tabla, string Filtro)
        {
            return UpdateRowPrefixAsync(Tabla, Filtro ?? string.Empty);
        }

        /// <summary>Al dar de baja el registro por defecto, pasa a ser de por defecto el primero de los demás.</summary>
        public Task defSeleccionadoBaja(string Tabla)
        {
            return Task.Run(() => UpdateRecord(Tabla));
        }

        /// <summary>Borra el registro seleccionado; false si no se pudo y quedó desactivado.</summary>
        public Task<bool> delSeleccionado(string Tabla)
        {
            return DeleteTableAsync(Tabla);
        }

        /// <summary>Sube o baja el registro seleccionado entre los del filtro (y del grupo Posicion, si no es -1).</summary>
        public Task ordenSeleccionado(string Tabla, DirOrden Direccion, string Filtro = "", int Posicion = -1)
        {
            return ordenRow(string.Empty, IdSeleccionado, Direccion, Tabla, Filtro ?? string.Empty, Posicion);
        }

        /// <summary>Seguimientos del registro seleccionado.</summary>
        public int getNumSeguimientos()
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Id", IdSeleccionado);
            return Convert.ToInt32(db.SqlOneField("SELECT COUNT(*) FROM Seguimientos WHERE SegOrigenId = @Id"));
        }

        /// <summary>Facturas de ingreso del alumno seleccionado (las de su pestaña Facturas).</summary>
        public int getNumFacturas() => NumFraCab(true);

        /// <summary>Recibos (FraCab no factura, de ingreso) del alumno seleccionado.</summary>
        public int getNumRecibos() => NumFraCab(false);

        private int NumFraCab(bool Factura)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", IdSeleccionado);
            db.AddParam("@Factura", Factura);
            return Convert.ToInt32(db.SqlOneField("SELECT COUNT(*) FROM FraCab WHERE FraCliId = @CliId AND FraFactura = @Factura AND FraIngreso = 1"));
        }

        #endregion

        #region root

        /// <summary>MD5 (hexadecimal, como Dal.DbBase.GetMD5) de la imagen guardada (ImaImagen); vacío si no hay.</summary>
        public async Task<string> GetImagenHash(string ImaTabla, Guid ImaOrigenId)
        {
            byte[] Imagen = await GetImagen(ImaTabla, ImaOrigenId, false);
            return Imagen == null ? string.Empty : Dal.DbBase.GetMD5(Imagen);
        }

        #endregion
    
        /// <summary>Cambia la contraseña del usuario según su política; devuelve el motivo del rechazo o "".</summary>
        public Task<string> SetPasswordUsuario(Guid UsuId, string Actual, string Nueva, string Nueva2)
        {
            return Task.Run(() => PassPolicities.Usuarios.SetPass(CreateDbAccess(false), "Usuarios", "UsuPassword", string.Empty,
                "WHERE UsuId = " + sqlFormatter.ToSql(UsuId), Nueva, Nueva2, Actual, true, UsuId.ToString()));
        }
    }
}
