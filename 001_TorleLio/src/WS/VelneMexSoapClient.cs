using System;
using System.Data;
using System.Threading.Tasks;

namespace TorleLio.WS
{
    /// <summary>
    /// Cliente WCF del servicio VelneMex, escrito como lo genera svcutil: cada operación pasa a base.Channel.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class VelneMexSoapClient : System.ServiceModel.ClientBase<VelneMexSoap>, VelneMexSoap
    {
        public VelneMexSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress)
        {
        }

        public BusquedaAspirantesCirculacionResponse BusquedaAspirantesCirculacion(BusquedaAspirantesCirculacionRequest request)
        {
            return base.Channel.BusquedaAspirantesCirculacion(request);
        }

        public Task<BusquedaAspirantesCirculacionResponse> BusquedaAspirantesCirculacionAsync(BusquedaAspirantesCirculacionRequest request)
        {
            return base.Channel.BusquedaAspirantesCirculacionAsync(request);
        }

        public BusquedaAspirantesDestrezaResponse BusquedaAspirantesDestreza(BusquedaAspirantesDestrezaRequest request)
        {
            return base.Channel.BusquedaAspirantesDestreza(request);
        }

        public Task<BusquedaAspirantesDestrezaResponse> BusquedaAspirantesDestrezaAsync(BusquedaAspirantesDestrezaRequest request)
        {
            return base.Channel.BusquedaAspirantesDestrezaAsync(request);
        }

        public BusquedaAspirantesTeoricoResponse BusquedaAspirantesTeorico(BusquedaAspirantesTeoricoRequest request)
        {
            return base.Channel.BusquedaAspirantesTeorico(request);
        }

        public Task<BusquedaAspirantesTeoricoResponse> BusquedaAspirantesTeoricoAsync(BusquedaAspirantesTeoricoRequest request)
        {
            return base.Channel.BusquedaAspirantesTeoricoAsync(request);
        }

        public ComprobarTramitabilidadResponse ComprobarTramitabilidad(ComprobarTramitabilidadRequest request)
        {
            return base.Channel.ComprobarTramitabilidad(request);
        }

        public Task<ComprobarTramitabilidadResponse> ComprobarTramitabilidadAsync(ComprobarTramitabilidadRequest request)
        {
            return base.Channel.ComprobarTramitabilidadAsync(request);
        }

        public ConsultaCitasResponse ConsultaCitas(ConsultaCitasRequest request)
        {
            return base.Channel.ConsultaCitas(request);
        }

        public Task<ConsultaCitasResponse> ConsultaCitasAsync(ConsultaCitasRequest request)
        {
            return base.Channel.ConsultaCitasAsync(request);
        }

        public ConsultarNotasAspirantesResponse ConsultarNotasAspirantes(ConsultarNotasAspirantesRequest request)
        {
            return base.Channel.ConsultarNotasAspirantes(request);
        }

        public Task<ConsultarNotasAspirantesResponse> ConsultarNotasAspirantesAsync(ConsultarNotasAspirantesRequest request)
        {
            return base.Channel.ConsultarNotasAspirantesAsync(request);
        }

        public GestionAutorizadosResponse GestionAutorizados(GestionAutorizadosRequest request)
        {
            return base.Channel.GestionAutorizados(request);
        }

        public Task<GestionAutorizadosResponse> GestionAutorizadosAsync(GestionAutorizadosRequest request)
        {
            return base.Channel.GestionAutorizadosAsync(request);
        }

        public SolicitudCitaCirculacionResponse SolicitudCitaCirculacion(SolicitudCitaCirculacionRequest request)
        {
            return base.Channel.SolicitudCitaCirculacion(request);
        }

        public Task<SolicitudCitaCirculacionResponse> SolicitudCitaCirculacionAsync(SolicitudCitaCirculacionRequest request)
        {
            return base.Channel.SolicitudCitaCirculacionAsync(request);
        }

        public SolicitudCitaDestrezaResponse SolicitudCitaDestreza(SolicitudCitaDestrezaRequest request)
        {
            return base.Channel.SolicitudCitaDestreza(request);
        }

        public Task<SolicitudCitaDestrezaResponse> SolicitudCitaDestrezaAsync(SolicitudCitaDestrezaRequest request)
        {
            return base.Channel.SolicitudCitaDestrezaAsync(request);
        }

        public SolicitudCitaTeoricoResponse SolicitudCitaTeorico(SolicitudCitaTeoricoRequest request)
        {
            return base.Channel.SolicitudCitaTeorico(request);
        }

        public Task<SolicitudCitaTeoricoResponse> SolicitudCitaTeoricoAsync(SolicitudCitaTeoricoRequest request)
        {
            return base.Channel.SolicitudCitaTeoricoAsync(request);
        }

        public SolicitudPruebaAptitudResponse SolicitudPruebaAptitud(SolicitudPruebaAptitudRequest request)
        {
            return base.Channel.SolicitudPruebaAptitud(request);
        }

        public Task<SolicitudPruebaAptitudResponse> SolicitudPruebaAptitudAsync(SolicitudPruebaAptitudRequest request)
        {
            return base.Channel.SolicitudPruebaAptitudAsync(request);
        }

        public SolicitudTrasladoExpedienteResponse SolicitudTrasladoExpediente(SolicitudTrasladoExpedienteRequest request)
        {
            return base.Channel.SolicitudTrasladoExpediente(request);
        }

        public Task<SolicitudTrasladoExpedienteResponse> SolicitudTrasladoExpedienteAsync(SolicitudTrasladoExpedienteRequest request)
        {
            return base.Channel.SolicitudTrasladoExpedienteAsync(request);
        }

        public string SendSMS(string BBDD, string Mensaje, string Remitente, string[] Nombres, string[] Telefonos, Guid UsuId, Guid SecId, bool Graba)
        {
            return base.Channel.SendSMS(BBDD, Mensaje, Remitente, Nombres, Telefonos, UsuId, SecId, Graba);
        }

        public Task<string> SendSMSAsync(string BBDD, string Mensaje, string Remitente, string[] Nombres, string[] Telefonos, Guid UsuId, Guid SecId, bool Graba)
        {
            return base.Channel.SendSMSAsync(BBDD, Mensaje, Remitente, Nombres, Telefonos, UsuId, SecId, Graba);
        }

        public int getSaldoSMS(string BBDD)
        {
            return base.Channel.getSaldoSMS(BBDD);
        }

        public Task<int> getSaldoSMSAsync(string BBDD)
        {
            return base.Channel.getSaldoSMSAsync(BBDD);
        }

        public DataTable getBusSMS(string BBDD, DateTime Desde, DateTime Hasta, Guid UsuId, Guid SecId)
        {
            return base.Channel.getBusSMS(BBDD, Desde, Hasta, UsuId, SecId);
        }

        public Task<DataTable> getBusSMSAsync(string BBDD, DateTime Desde, DateTime Hasta, Guid UsuId, Guid SecId)
        {
            return base.Channel.getBusSMSAsync(BBDD, Desde, Hasta, UsuId, SecId);
        }

        public DataTable getBusSMSSmR(string BBDD, DateTime Desde, DateTime Hasta)
        {
            return base.Channel.getBusSMSSmR(BBDD, Desde, Hasta);
        }

        public Task<DataTable> getBusSMSSmRAsync(string BBDD, DateTime Desde, DateTime Hasta)
        {
            return base.Channel.getBusSMSSmRAsync(BBDD, Desde, Hasta);
        }

        public DataTable getDetSMSTelefonosTodos(string BBDD, DateTime Desde, DateTime Hasta, int UsuId)
        {
            return base.Channel.getDetSMSTelefonosTodos(BBDD, Desde, Hasta, UsuId);
        }

        public Task<DataTable> getDetSMSTelefonosTodosAsync(string BBDD, DateTime Desde, DateTime Hasta, int UsuId)
        {
            return base.Channel.getDetSMSTelefonosTodosAsync(BBDD, Desde, Hasta, UsuId);
        }

        public DataTable getDetSMSTelefonos(int SmsId)
        {
            return base.Channel.getDetSMSTelefonos(SmsId);
        }

        public Task<DataTable> getDetSMSTelefonosAsync(int SmsId)
        {
            return base.Channel.getDetSMSTelefonosAsync(SmsId);
        }

        public string ActualizaEstadoSMS(string BBDD, int IdPeticion)
        {
            return base.Channel.ActualizaEstadoSMS(BBDD, IdPeticion);
        }

        public Task<string> ActualizaEstadoSMSAsync(string BBDD, int IdPeticion)
        {
            return base.Channel.ActualizaEstadoSMSAsync(BBDD, IdPeticion);
        }

        public PreparaBBDDRespuesta PreparaBackup(string BBDD)
        {
            return base.Channel.PreparaBackup(BBDD);
        }

        public Task<PreparaBBDDRespuesta> PreparaBackupAsync(string BBDD)
        {
            return base.Channel.PreparaBackupAsync(BBDD);
        }

        public void ReciclarBackup(string BBDD, string NombreAleatorio)
        {
            base.Channel.ReciclarBackup(BBDD, NombreAleatorio);
        }

        public Task ReciclarBackupAsync(string BBDD, string NombreAleatorio)
        {
            return base.Channel.ReciclarBackupAsync(BBDD, NombreAleatorio);
        }

        public void CrearBBDD(string NuevaBBDD, string SubFijo)
        {
            base.Channel.CrearBBDD(NuevaBBDD, SubFijo);
        }

        public Task CrearBBDDAsync(string NuevaBBDD, string SubFijo)
        {
            return base.Channel.CrearBBDDAsync(NuevaBBDD, SubFijo);
        }

        public void SeccionesBBDD(string NuevaBBDD, string Nombre)
        {
            base.Channel.SeccionesBBDD(NuevaBBDD, Nombre);
        }

        public Task SeccionesBBDDAsync(string NuevaBBDD, string Nombre)
        {
            return base.Channel.SeccionesBBDDAsync(NuevaBBDD, Nombre);
        }

        public string ProximaBBDD()
        {
            return base.Channel.ProximaBBDD();
        }

        public Task<string> ProximaBBDDAsync()
        {
            return base.Channel.ProximaBBDDAsync();
        }

        public getScriptsFilesResultado[] getScriptsFiles(string BBDD, string AppVersion, string dbVersion)
        {
            return base.Channel.getScriptsFiles(BBDD, AppVersion, dbVersion);
        }

        public Task<getScriptsFilesResultado[]> getScriptsFilesAsync(string BBDD, string AppVersion, string dbVersion)
        {
            return base.Channel.getScriptsFilesAsync(BBDD, AppVersion, dbVersion);
        }

        public DataTable getDataTableScripts(string BBDD, string AppVersion, string dbVersion)
        {
            return base.Channel.getDataTableScripts(BBDD, AppVersion, dbVersion);
        }

        public Task<DataTable> getDataTableScriptsAsync(string BBDD, string AppVersion, string dbVersion)
        {
            return base.Channel.getDataTableScriptsAsync(BBDD, AppVersion, dbVersion);
        }

        public DataTable getDataTableTablasChecksum(string BBDD)
        {
            return base.Channel.getDataTableTablasChecksum(BBDD);
        }

        public Task<DataTable> getDataTableTablasChecksumAsync(string BBDD)
        {
            return base.Channel.getDataTableTablasChecksumAsync(BBDD);
        }

        public DataTable getDataTableChecksumTabla(string BBDD, string campoId, string tabla)
        {
            return base.Channel.getDataTableChecksumTabla(BBDD, campoId, tabla);
        }

        public Task<DataTable> getDataTableChecksumTablaAsync(string BBDD, string campoId, string tabla)
        {
            return base.Channel.getDataTableChecksumTablaAsync(BBDD, campoId, tabla);
        }

        public DataTable getDataTableChecksumLast1HChanges(string BBDD, Guid ATaLdbId)
        {
            return base.Channel.getDataTableChecksumLast1HChanges(BBDD, ATaLdbId);
        }

        public Task<DataTable> getDataTableChecksumLast1HChangesAsync(string BBDD, Guid ATaLdbId)
        {
            return base.Channel.getDataTableChecksumLast1HChangesAsync(BBDD, ATaLdbId);
        }

        public HayActualizacionBBDDRespuesta HayActualizacionBBDD(InfoVersionBBDD mInfoVersionBBDD)
        {
            return base.Channel.HayActualizacionBBDD(mInfoVersionBBDD);
        }

        public Task<HayActualizacionBBDDRespuesta> HayActualizacionBBDDAsync(InfoVersionBBDD mInfoVersionBBDD)
        {
            return base.Channel.HayActualizacionBBDDAsync(mInfoVersionBBDD);
        }

        public void BorrarDatosPrueba(string BBDD)
        {
            base.Channel.BorrarDatosPrueba(BBDD);
        }

        public Task BorrarDatosPruebaAsync(string BBDD)
        {
            return base.Channel.BorrarDatosPruebaAsync(BBDD);
        }

        public string Ping()
        {
            return base.Channel.Ping();
        }

        public Task<string> PingAsync()
        {
            return base.Channel.PingAsync();
        }

        public bool Alive()
        {
            return base.Channel.Alive();
        }

        public Task<bool> AliveAsync()
        {
            return base.Channel.AliveAsync();
        }

        public long AhoraTicksUTC()
        {
            return base.Channel.AhoraTicksUTC();
        }

        public Task<long> AhoraTicksUTCAsync()
        {
            return base.Channel.AhoraTicksUTCAsync();
        }

        public long AhoraTicks()
        {
            return base.Channel.AhoraTicks();
        }

        public Task<long> AhoraTicksAsync()
        {
            return base.Channel.AhoraTicksAsync();
        }

        public DateTime Ahora()
        {
            return base.Channel.Ahora();
        }

        public Task<DateTime> AhoraAsync()
        {
            return base.Channel.AhoraAsync();
        }

        public string GetIP()
        {
            return base.Channel.GetIP();
        }

        public Task<string> GetIPAsync()
        {
            return base.Channel.GetIPAsync();
        }

        public AccesoAERespuesta AccesoAE(string AE, string Password)
        {
            return base.Channel.AccesoAE(AE, Password);
        }

        public Task<AccesoAERespuesta> AccesoAEAsync(string AE, string Password)
        {
            return base.Channel.AccesoAEAsync(AE, Password);
        }

        public bool AutoescuelaDeAlta(string BBDD)
        {
            return base.Channel.AutoescuelaDeAlta(BBDD);
        }

        public Task<bool> AutoescuelaDeAltaAsync(string BBDD)
        {
            return base.Channel.AutoescuelaDeAltaAsync(BBDD);
        }

        public RegistraErrorResponse RegistraError(RegistraErrorRequest request)
        {
            return base.Channel.RegistraError(request);
        }

        public Task<RegistraErrorResponse> RegistraErrorAsync(RegistraErrorRequest request)
        {
            return base.Channel.RegistraErrorAsync(request);
        }

        public Guid RegistraLogin(string BBDD, Guid SecIdSeleccionada, Guid UsuIdSeleccionada, string Maquina, string AppVersion, string IdRemoto, string TablasNoSync)
        {
            return base.Channel.RegistraLogin(BBDD, SecIdSeleccionada, UsuIdSeleccionada, Maquina, AppVersion, IdRemoto, TablasNoSync);
        }

        public Task<Guid> RegistraLoginAsync(string BBDD, Guid SecIdSeleccionada, Guid UsuIdSeleccionada, string Maquina, string AppVersion, string IdRemoto, string TablasNoSync)
        {
            return base.Channel.RegistraLoginAsync(BBDD, SecIdSeleccionada, UsuIdSeleccionada, Maquina, AppVersion, IdRemoto, TablasNoSync);
        }

        public DataTable getInicioConexiones(string BBDD)
        {
            return base.Channel.getInicioConexiones(BBDD);
        }

        public Task<DataTable> getInicioConexionesAsync(string BBDD)
        {
            return base.Channel.getInicioConexionesAsync(BBDD);
        }

        public DataTable getDataTableNoticias()
        {
            return base.Channel.getDataTableNoticias();
        }

        public Task<DataTable> getDataTableNoticiasAsync()
        {
            return base.Channel.getDataTableNoticiasAsync();
        }

        public DataTable getDataTableBusNoticias(DateTime Desde, DateTime Hasta, bool IsNotActivo)
        {
            return base.Channel.getDataTableBusNoticias(Desde, Hasta, IsNotActivo);
        }

        public Task<DataTable> getDataTableBusNoticiasAsync(DateTime Desde, DateTime Hasta, bool IsNotActivo)
        {
            return base.Channel.getDataTableBusNoticiasAsync(Desde, Hasta, IsNotActivo);
        }

        public DataTable getDataTableDetNoticias(Guid NotId)
        {
            return base.Channel.getDataTableDetNoticias(NotId);
        }

        public Task<DataTable> getDataTableDetNoticiasAsync(Guid NotId)
        {
            return base.Channel.getDataTableDetNoticiasAsync(NotId);
        }

        public DataTable getDataTablePathners(string BBDD, string ParCheckSum)
        {
            return base.Channel.getDataTablePathners(BBDD, ParCheckSum);
        }

        public Task<DataTable> getDataTablePathnersAsync(string BBDD, string ParCheckSum)
        {
            return base.Channel.getDataTablePathnersAsync(BBDD, ParCheckSum);
        }

        public PassPolicities getPassPolicity(string CheckSum)
        {
            return base.Channel.getPassPolicity(CheckSum);
        }

        public Task<PassPolicities> getPassPolicityAsync(string CheckSum)
        {
            return base.Channel.getPassPolicityAsync(CheckSum);
        }

        public string GetIpRemoto(int Session)
        {
            return base.Channel.GetIpRemoto(Session);
        }

        public Task<string> GetIpRemotoAsync(int Session)
        {
            return base.Channel.GetIpRemotoAsync(Session);
        }

        public int GetLicApp(string BBDD)
        {
            return base.Channel.GetLicApp(BBDD);
        }

        public Task<int> GetLicAppAsync(string BBDD)
        {
            return base.Channel.GetLicAppAsync(BBDD);
        }

        public int NextFrSNumeracion(string BBDD, Guid FrSId, string FrSPrefijo, int FrSPaso)
        {
            return base.Channel.NextFrSNumeracion(BBDD, FrSId, FrSPrefijo, FrSPaso);
        }

        public Task<int> NextFrSNumeracionAsync(string BBDD, Guid FrSId, string FrSPrefijo, int FrSPaso)
        {
            return base.Channel.NextFrSNumeracionAsync(BBDD, FrSId, FrSPrefijo, FrSPaso);
        }

        public int UpdateFraSeries(string BBDD, Guid FrSId, int FrSNumeracionFra, int FrSNumeracionRec, string FrSNombre, string FrSCabecera, int FrSNumeracionAlb, string FrSPrefijoFra, string FrSPrefijoAlb, string FrSPrefijoRec)
        {
            return base.Channel.UpdateFraSeries(BBDD, FrSId, FrSNumeracionFra, FrSNumeracionRec, FrSNombre, FrSCabecera, FrSNumeracionAlb, FrSPrefijoFra, FrSPrefijoAlb, FrSPrefijoRec);
        }

        public Task<int> UpdateFraSeriesAsync(string BBDD, Guid FrSId, int FrSNumeracionFra, int FrSNumeracionRec, string FrSNombre, string FrSCabecera, int FrSNumeracionAlb, string FrSPrefijoFra, string FrSPrefijoAlb, string FrSPrefijoRec)
        {
            return base.Channel.UpdateFraSeriesAsync(BBDD, FrSId, FrSNumeracionFra, FrSNumeracionRec, FrSNombre, FrSCabecera, FrSNumeracionAlb, FrSPrefijoFra, FrSPrefijoAlb, FrSPrefijoRec);
        }

        public int setNumeraciones(string BBDD, Guid TipId, Guid SecId, int Unidades)
        {
            return base.Channel.setNumeraciones(BBDD, TipId, SecId, Unidades);
        }

        public Task<int> setNumeracionesAsync(string BBDD, Guid TipId, Guid SecId, int Unidades)
        {
            return base.Channel.setNumeracionesAsync(BBDD, TipId, SecId, Unidades);
        }

        public bool RegistrarInforme(string identificadorEquipoMD5, string informeHtml, string BBDD, string Maquina)
        {
            return base.Channel.RegistrarInforme(identificadorEquipoMD5, informeHtml, BBDD, Maquina);
        }

        public Task<bool> RegistrarInformeAsync(string identificadorEquipoMD5, string informeHtml, string BBDD, string Maquina)
        {
            return base.Channel.RegistrarInformeAsync(identificadorEquipoMD5, informeHtml, BBDD, Maquina);
        }

        public DataTable GetHashTablasFijas(string BBDD)
        {
            return base.Channel.GetHashTablasFijas(BBDD);
        }

        public Task<DataTable> GetHashTablasFijasAsync(string BBDD)
        {
            return base.Channel.GetHashTablasFijasAsync(BBDD);
        }

        public DataSet GetContenidoTablasFijas(string BBDD, string[] TablasFijas)
        {
            return base.Channel.GetContenidoTablasFijas(BBDD, TablasFijas);
        }

        public Task<DataSet> GetContenidoTablasFijasAsync(string BBDD, string[] TablasFijas)
        {
            return base.Channel.GetContenidoTablasFijasAsync(BBDD, TablasFijas);
        }

        public void SincronizadorRecibir(InfoVersionBBDD mInfoVersionBBDD, System.Data.DataTable dt)
        {
            base.Channel.SincronizadorRecibir(mInfoVersionBBDD, dt);
        }

        public Task SincronizadorRecibirAsync(InfoVersionBBDD mInfoVersionBBDD, System.Data.DataTable dt)
        {
            return base.Channel.SincronizadorRecibirAsync(mInfoVersionBBDD, dt);
        }

        public RespuestaSincronizadorEnviar SincronizadorEnviar(InfoVersionBBDD mInfoVersionBBDD)
        {
            return base.Channel.SincronizadorEnviar(mInfoVersionBBDD);
        }

        public Task<RespuestaSincronizadorEnviar> SincronizadorEnviarAsync(InfoVersionBBDD mInfoVersionBBDD)
        {
            return base.Channel.SincronizadorEnviarAsync(mInfoVersionBBDD);
        }

        public ReparaSincronizadoResponse ReparaSincronizado(ReparaSincronizadoRequest request)
        {
            return base.Channel.ReparaSincronizado(request);
        }

        public Task<ReparaSincronizadoResponse> ReparaSincronizadoAsync(ReparaSincronizadoRequest request)
        {
            return base.Channel.ReparaSincronizadoAsync(request);
        }

        public bool PropagaGuid(string BBDD, Guid ATaId, string ATaTabla)
        {
            return base.Channel.PropagaGuid(BBDD, ATaId, ATaTabla);
        }

        public Task<bool> PropagaGuidAsync(string BBDD, Guid ATaId, string ATaTabla)
        {
            return base.Channel.PropagaGuidAsync(BBDD, ATaId, ATaTabla);
        }

        public bool LimpiaTablas(string BBDD)
        {
            return base.Channel.LimpiaTablas(BBDD);
        }

        public Task<bool> LimpiaTablasAsync(string BBDD)
        {
            return base.Channel.LimpiaTablasAsync(BBDD);
        }

        public AccesoSuperRespuesta AccesoSuper(string Nombre, string Password)
        {
            return base.Channel.AccesoSuper(Nombre, Password);
        }

        public Task<AccesoSuperRespuesta> AccesoSuperAsync(string Nombre, string Password)
        {
            return base.Channel.AccesoSuperAsync(Nombre, Password);
        }

        public void ActualizaAutoescuela(string BBDD)
        {
            base.Channel.ActualizaAutoescuela(BBDD);
        }

        public Task ActualizaAutoescuelaAsync(string BBDD)
        {
            return base.Channel.ActualizaAutoescuelaAsync(BBDD);
        }

        public string setSuperPassword(Guid SUsId, string Old, string New, string New2)
        {
            return base.Channel.setSuperPassword(SUsId, Old, New, New2);
        }

        public Task<string> setSuperPasswordAsync(Guid SUsId, string Old, string New, string New2)
        {
            return base.Channel.setSuperPasswordAsync(SUsId, Old, New, New2);
        }

        public DataTable getBusInformes(string Nombre, string BBDD, string Maquina, string Informe)
        {
            return base.Channel.getBusInformes(Nombre, BBDD, Maquina, Informe);
        }

        public Task<DataTable> getBusInformesAsync(string Nombre, string BBDD, string Maquina, string Informe)
        {
            return base.Channel.getBusInformesAsync(Nombre, BBDD, Maquina, Informe);
        }

        public DataTable getBusAutoescuelas(int Activo, string Nombre, object TipCode, object ParCode, object ProCode, object EntCode, object SUsId, string FiltroFecha, DateTime Desde, DateTime Hasta)
        {
            return base.Channel.getBusAutoescuelas(Activo, Nombre, TipCode, ParCode, ProCode, EntCode, SUsId, FiltroFecha, Desde, Hasta);
        }

        public Task<DataTable> getBusAutoescuelasAsync(int Activo, string Nombre, object TipCode, object ParCode, object ProCode, object EntCode, object SUsId, string FiltroFecha, DateTime Desde, DateTime Hasta)
        {
            return base.Channel.getBusAutoescuelasAsync(Activo, Nombre, TipCode, ParCode, ProCode, EntCode, SUsId, FiltroFecha, Desde, Hasta);
        }

        public DataTable getDetSmsRecargas(Guid SmRId)
        {
            return base.Channel.getDetSmsRecargas(SmRId);
        }

        public Task<DataTable> getDetSmsRecargasAsync(Guid SmRId)
        {
            return base.Channel.getDetSmsRecargasAsync(SmRId);
        }

        public DataTable getDetNoticias(Guid NotId)
        {
            return base.Channel.getDetNoticias(NotId);
        }

        public Task<DataTable> getDetNoticiasAsync(Guid NotId)
        {
            return base.Channel.getDetNoticiasAsync(NotId);
        }

        public DataSet getDetAutoescuelas(Guid AutId)
        {
            return base.Channel.getDetAutoescuelas(AutId);
        }

        public Task<DataSet> getDetAutoescuelasAsync(Guid AutId)
        {
            return base.Channel.getDetAutoescuelasAsync(AutId);
        }

        public int DataSetManager(DataSet ds, bool EliminaInexistentes)
        {
            return base.Channel.DataSetManager(ds, EliminaInexistentes);
        }

        public Task<int> DataSetManagerAsync(DataSet ds, bool EliminaInexistentes)
        {
            return base.Channel.DataSetManagerAsync(ds, EliminaInexistentes);
        }

        public int DataTableManager(DataTable dt, bool EliminaInexistentes)
        {
            return base.Channel.DataTableManager(dt, EliminaInexistentes);
        }

        public Task<int> DataTableManagerAsync(DataTable dt, bool EliminaInexistentes)
        {
            return base.Channel.DataTableManagerAsync(dt, EliminaInexistentes);
        }

        public int LimpiaLogGenerales()
        {
            return base.Channel.LimpiaLogGenerales();
        }

        public Task<int> LimpiaLogGeneralesAsync()
        {
            return base.Channel.LimpiaLogGeneralesAsync();
        }

        public DataTable getDTConexionesGenerales(int ParCode)
        {
            return base.Channel.getDTConexionesGenerales(ParCode);
        }

        public Task<DataTable> getDTConexionesGeneralesAsync(int ParCode)
        {
            return base.Channel.getDTConexionesGeneralesAsync(ParCode);
        }

        public DataTable getSqlPendientes(Guid LogId)
        {
            return base.Channel.getSqlPendientes(LogId);
        }

        public Task<DataTable> getSqlPendientesAsync(Guid LogId)
        {
            return base.Channel.getSqlPendientesAsync(LogId);
        }

        public setSqlPendienteResponse setSqlPendiente(setSqlPendienteRequest request)
        {
            return base.Channel.setSqlPendiente(request);
        }

        public Task<setSqlPendienteResponse> setSqlPendienteAsync(setSqlPendienteRequest request)
        {
            return base.Channel.setSqlPendienteAsync(request);
        }

        public int setPedirSql(Guid LogId, string Sql, string TipoDatos)
        {
            return base.Channel.setPedirSql(LogId, Sql, TipoDatos);
        }

        public Task<int> setPedirSqlAsync(Guid LogId, string Sql, string TipoDatos)
        {
            return base.Channel.setPedirSqlAsync(LogId, Sql, TipoDatos);
        }

        public getPedirSqlResponse getPedirSql(getPedirSqlRequest request)
        {
            return base.Channel.getPedirSql(request);
        }

        public Task<getPedirSqlResponse> getPedirSqlAsync(getPedirSqlRequest request)
        {
            return base.Channel.getPedirSqlAsync(request);
        }

        public void delPedirSql(int PSLCode)
        {
            base.Channel.delPedirSql(PSLCode);
        }

        public Task delPedirSqlAsync(int PSLCode)
        {
            return base.Channel.delPedirSqlAsync(PSLCode);
        }

        public int UpdatePerdirSql(System.Data.DataTable dt, string BBDD)
        {
            return base.Channel.UpdatePerdirSql(dt, BBDD);
        }

        public Task<int> UpdatePerdirSqlAsync(System.Data.DataTable dt, string BBDD)
        {
            return base.Channel.UpdatePerdirSqlAsync(dt, BBDD);
        }

        public int SendWSHandlerBBDD(string Mensaje, string BBDD)
        {
            return base.Channel.SendWSHandlerBBDD(Mensaje, BBDD);
        }

        public Task<int> SendWSHandlerBBDDAsync(string Mensaje, string BBDD)
        {
            return base.Channel.SendWSHandlerBBDDAsync(Mensaje, BBDD);
        }

        public int SendWSHandlerLogId(string Mensaje, Guid LogId)
        {
            return base.Channel.SendWSHandlerLogId(Mensaje, LogId);
        }

        public Task<int> SendWSHandlerLogIdAsync(string Mensaje, Guid LogId)
        {
            return base.Channel.SendWSHandlerLogIdAsync(Mensaje, LogId);
        }

        public System.Data.DataTable getDataEnvioEmail()
        {
            return base.Channel.getDataEnvioEmail();
        }

        public Task<System.Data.DataTable> getDataEnvioEmailAsync()
        {
            return base.Channel.getDataEnvioEmailAsync();
        }

        public void EnviarEmail(Guid EMaId, string Titulo, string Destinatario, Guid SUsIdSeleccionada, System.Data.DataTable dtBase)
        {
            base.Channel.EnviarEmail(EMaId, Titulo, Destinatario, SUsIdSeleccionada, dtBase);
        }

        public Task EnviarEmailAsync(Guid EMaId, string Titulo, string Destinatario, Guid SUsIdSeleccionada, System.Data.DataTable dtBase)
        {
            return base.Channel.EnviarEmailAsync(EMaId, Titulo, Destinatario, SUsIdSeleccionada, dtBase);
        }

        public bool setConfig(string BBDD, string CfgCode, string Valor)
        {
            return base.Channel.setConfig(BBDD, CfgCode, Valor);
        }

        public Task<bool> setConfigAsync(string BBDD, string CfgCode, string Valor)
        {
            return base.Channel.setConfigAsync(BBDD, CfgCode, Valor);
        }

        public bool setConfigInt(string BBDD, string CfgCode, int ValorInt)
        {
            return base.Channel.setConfigInt(BBDD, CfgCode, ValorInt);
        }

        public Task<bool> setConfigIntAsync(string BBDD, string CfgCode, int ValorInt)
        {
            return base.Channel.setConfigIntAsync(BBDD, CfgCode, ValorInt);
        }

        public string getConfig(string BBDD, string CfgCode)
        {
            return base.Channel.getConfig(BBDD, CfgCode);
        }

        public Task<string> getConfigAsync(string BBDD, string CfgCode)
        {
            return base.Channel.getConfigAsync(BBDD, CfgCode);
        }

        public int getConfigInt(string BBDD, string CfgCode)
        {
            return base.Channel.getConfigInt(BBDD, CfgCode);
        }

        public Task<int> getConfigIntAsync(string BBDD, string CfgCode)
        {
            return base.Channel.getConfigIntAsync(BBDD, CfgCode);
        }

        public Task SincroSubir(System.Collections.Generic.Dictionary<string, string> Datos, Guid LdbId, string BBDDAlias)
        {
            return base.Channel.SincroSubir(Datos, LdbId, BBDDAlias);
        }

        public bool sincronizadorEnviar(DataTable DtHashTable, Guid LdbId, string BBDDAlias, Guid NextLdbId, DateTime FechaHora, byte[] BytesZip, Guid[] LdbIds, int[] LdtIds)
        {
            return base.Channel.sincronizadorEnviar(DtHashTable, LdbId, BBDDAlias, NextLdbId, FechaHora, BytesZip, LdbIds, LdtIds);
        }

        /// <summary>La fila viaja en una tabla SynTxn de su esquema: el serializador de WCF no admite DataRow.</summary>
        public bool sincronizadorEnviar(DataRow DrHashTable, Guid LdbId, string BBDDAlias, Guid NextLdbId, DateTime FechaHora, byte[] BytesZip, Guid[] LdbIds, int[] LdtIds)
        {
            DataTable Tabla = DrHashTable.Table.Clone();
            Tabla.TableName = "SynTxn";
            Tabla.Rows.Add(DrHashTable.ItemArray);
            return sincronizadorEnviar(Tabla, LdbId, BBDDAlias, NextLdbId, FechaHora, BytesZip, LdbIds, LdtIds);
        }

        public Task<System.Xml.XmlDocument> SynDescargarTablasFijas(Guid LdbId, string AppVersion, string CheckSums, Guid LdbIdSync, bool Completo)
        {
            return base.Channel.SynDescargarTablasFijas(LdbId, AppVersion, CheckSums, LdbIdSync, Completo);
        }

        public Task<System.Xml.Linq.XElement[]> InsertWSSelect(string Consulta, string Tabla, Guid LdbId, Guid Id, string Cabecera, params string[] Parametros)
        {
            return base.Channel.InsertWSSelect(Consulta, Tabla, LdbId, Id, Cabecera, Parametros);
        }

        public Task<DataSet> getCajasMovimientos(DateTime Desde, DateTime Hasta, bool Cargo, bool Pago, bool GCargo, bool GPago, object SecIdMovi, object SecId, object GruId, object UsuId, object FPaId, object TipId, object PerId, object ConId, bool SoloNoArqueado, object ArqId, object CliId, Guid LdbId, string Cabecera, string Desc, string Importe14, string Importe21, string ImporteTotal, string Vehiculo, string Alumno, string DoiUsuario, string Cargo2, string Pago2, string GCargo2, string GPago2, string RecCob2, string Fecha2, string TiM2, string Mensaje, string Documento, string TFaPluralLU, string TFaTipLU, string TmpTGId, string Comentario, string IdSerVeh, string IdServicioDepositado, string Serie, string Modelo, string IdTramitacion, string TipoPago, string IdDevolucion)
        {
            return base.Channel.getCajasMovimientos(Desde, Hasta, Cargo, Pago, GCargo, GPago, Nulo(SecIdMovi), Nulo(SecId), Nulo(GruId), Nulo(UsuId), Nulo(FPaId), Nulo(TipId), Nulo(PerId), Nulo(ConId), SoloNoArqueado, Nulo(ArqId), Nulo(CliId), LdbId, Cabecera, Desc, Importe14, Importe21, ImporteTotal, Vehiculo, Alumno, DoiUsuario, Cargo2, Pago2, GCargo2, GPago2, RecCob2, Fecha2, TiM2, Mensaje, Documento, TFaPluralLU, TFaTipLU, TmpTGId, Comentario, IdSerVeh, IdServicioDepositado, Serie, Modelo, IdTramitacion, TipoPago, IdDevolucion);
        }

        public Task<DataTable> getCajasBusArqueos(DateTime Desde, DateTime Hasta, object SecId, object UsuId, object FPaId, object CreadorUsuId, Guid LdbId, string Cabecera, string DoiUsuario)
        {
            return base.Channel.getCajasBusArqueos(Desde, Hasta, Nulo(SecId), Nulo(UsuId), Nulo(FPaId), Nulo(CreadorUsuId), LdbId, Cabecera, DoiUsuario);
        }

        public Task<System.Xml.Linq.XElement> getArqueoLineas(Guid LdbId, string Cabecera)
        {
            return base.Channel.getArqueoLineas(LdbId, Cabecera);
        }

        Task<System.Xml.Linq.XElement> VelneMexSoap.esArqueoUltimo(Guid LdbId)
        {
            return base.Channel.esArqueoUltimo(LdbId);
        }

        // El servicio responde un XElement; dbAccess lee la respuesta como documento.
        public async Task<System.Xml.Linq.XDocument> esArqueoUltimo(Guid LdbId)
        {
            return new System.Xml.Linq.XDocument(await base.Channel.esArqueoUltimo(LdbId));
        }

        public Task<object> getFechaArqueoUltimo(object ArqSecId, object ArqUsuId, Guid LdbId)
        {
            return base.Channel.getFechaArqueoUltimo(Nulo(ArqSecId), Nulo(ArqUsuId), LdbId);
        }

        public Task<object> getArqueosFechaAntertior(DateTime Fecha, object SecId, object UsuId, Guid LdbId, string Cabecera)
        {
            return base.Channel.getArqueosFechaAntertior(Fecha, Nulo(SecId), Nulo(UsuId), LdbId, Cabecera);
        }

        // Un filtro vacío (DBNull) viaja como null, el "sin filtro" del servicio: el serializador no admite DBNull.
        private static object Nulo(object Valor)
        {
            return Valor == DBNull.Value ? null : Valor;
        }

        public string ReparaSincronizado(object Clase, Guid ATaId, string Message, string StackTrace, byte[] bDatosReparar, string BBDD, string Maquina, string Version)
        {
            ReparaSincronizadoRequest inValue = new ReparaSincronizadoRequest(Clase, ATaId, Message, StackTrace, bDatosReparar, BBDD, Maquina, Version);
            ReparaSincronizadoResponse retVal = base.Channel.ReparaSincronizado(inValue);
            return retVal.ReparaSincronizadoResult;
        }
    
        public Task GuardaSolicitudPruebaAptitud(Guid LdbId, string Cabecera, string Solicitud, bool ConDomicilio)
        {
            return base.Channel.GuardaSolicitudPruebaAptitud(LdbId, Cabecera, Solicitud, ConDomicilio);
        }

        public Task GuardaSolicitudTrasladoExpediente(Guid LdbId, string Cabecera, string Solicitud)
        {
            return base.Channel.GuardaSolicitudTrasladoExpediente(LdbId, Cabecera, Solicitud);
        }

        // dbAccess guarda en el servidor la solicitud que la pantalla envía después a la DGT; el cuerpo del mensaje viaja como XML.
        public Task SolicitudPruebaAptitud(Guid LdbId, string Cabecera, SolicitudPruebaAptitudRequest Solicitud, bool ConDomicilio)
        {
            return GuardaSolicitudPruebaAptitud(LdbId, Cabecera, CuerpoXml(Solicitud, "https://tempuri.org/SolicitudPruebaAptitud"), ConDomicilio);
        }

        public Task SolicitudTrasladoExpediente(Guid LdbId, string Cabecera, SolicitudTrasladoExpedienteRequest Solicitud)
        {
            return GuardaSolicitudTrasladoExpediente(LdbId, Cabecera, CuerpoXml(Solicitud, "https://tempuri.org/SolicitudTrasladoExpediente"));
        }

        private static string CuerpoXml<T>(T Mensaje, string Accion)
        {
            using (System.ServiceModel.Channels.Message m = System.ServiceModel.Description.TypedMessageConverter.Create(typeof(T), Accion, new System.ServiceModel.XmlSerializerFormatAttribute()).ToMessage(Mensaje))
            {
                return m.GetReaderAtBodyContents().ReadOuterXml();
            }
        }
    }
}
