using System;
using System.Data;
using System.ServiceModel;
using System.Threading.Tasks;

namespace TorleLio.WS
{
    /// <summary>
    /// Interfaz del servicio VelneMex
    /// </summary>
    [ServiceContract(Namespace = "https://tempuri.org/", ConfigurationName = "WS.VelneMexSoap")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface VelneMexSoap
    {
        [OperationContract(Action = "https://tempuri.org/BusquedaAspirantesCirculacion", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        BusquedaAspirantesCirculacionResponse BusquedaAspirantesCirculacion(BusquedaAspirantesCirculacionRequest request);

        [OperationContract(Action = "https://tempuri.org/BusquedaAspirantesCirculacion", ReplyAction = "*")]
        Task<BusquedaAspirantesCirculacionResponse> BusquedaAspirantesCirculacionAsync(BusquedaAspirantesCirculacionRequest request);

        [OperationContract(Action = "https://tempuri.org/BusquedaAspirantesDestreza", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        BusquedaAspirantesDestrezaResponse BusquedaAspirantesDestreza(BusquedaAspirantesDestrezaRequest request);

        [OperationContract(Action = "https://tempuri.org/BusquedaAspirantesDestreza", ReplyAction = "*")]
        Task<BusquedaAspirantesDestrezaResponse> BusquedaAspirantesDestrezaAsync(BusquedaAspirantesDestrezaRequest request);

        [OperationContract(Action = "https://tempuri.org/BusquedaAspirantesTeorico", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        BusquedaAspirantesTeoricoResponse BusquedaAspirantesTeorico(BusquedaAspirantesTeoricoRequest request);

        [OperationContract(Action = "https://tempuri.org/BusquedaAspirantesTeorico", ReplyAction = "*")]
        Task<BusquedaAspirantesTeoricoResponse> BusquedaAspirantesTeoricoAsync(BusquedaAspirantesTeoricoRequest request);

        [OperationContract(Action = "https://tempuri.org/ComprobarTramitabilidad", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        ComprobarTramitabilidadResponse ComprobarTramitabilidad(ComprobarTramitabilidadRequest request);

        [OperationContract(Action = "https://tempuri.org/ComprobarTramitabilidad", ReplyAction = "*")]
        Task<ComprobarTramitabilidadResponse> ComprobarTramitabilidadAsync(ComprobarTramitabilidadRequest request);

        [OperationContract(Action = "https://tempuri.org/ConsultaCitas", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        ConsultaCitasResponse ConsultaCitas(ConsultaCitasRequest request);

        [OperationContract(Action = "https://tempuri.org/ConsultaCitas", ReplyAction = "*")]
        Task<ConsultaCitasResponse> ConsultaCitasAsync(ConsultaCitasRequest request);

        [OperationContract(Action = "https://tempuri.org/ConsultarNotasAspirantes", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        ConsultarNotasAspirantesResponse ConsultarNotasAspirantes(ConsultarNotasAspirantesRequest request);

        [OperationContract(Action = "https://tempuri.org/ConsultarNotasAspirantes", ReplyAction = "*")]
        Task<ConsultarNotasAspirantesResponse> ConsultarNotasAspirantesAsync(ConsultarNotasAspirantesRequest request);

        [OperationContract(Action = "https://tempuri.org/GestionAutorizados", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        GestionAutorizadosResponse GestionAutorizados(GestionAutorizadosRequest request);

        [OperationContract(Action = "https://tempuri.org/GestionAutorizados", ReplyAction = "*")]
        Task<GestionAutorizadosResponse> GestionAutorizadosAsync(GestionAutorizadosRequest request);

        [OperationContract(Action = "https://tempuri.org/SolicitudCitaCirculacion", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        SolicitudCitaCirculacionResponse SolicitudCitaCirculacion(SolicitudCitaCirculacionRequest request);

        [OperationContract(Action = "https://tempuri.org/SolicitudCitaCirculacion", ReplyAction = "*")]
        Task<SolicitudCitaCirculacionResponse> SolicitudCitaCirculacionAsync(SolicitudCitaCirculacionRequest request);

        [OperationContract(Action = "https://tempuri.org/SolicitudCitaDestreza", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        SolicitudCitaDestrezaResponse SolicitudCitaDestreza(SolicitudCitaDestrezaRequest request);

        [OperationContract(Action = "https://tempuri.org/SolicitudCitaDestreza", ReplyAction = "*")]
        Task<SolicitudCitaDestrezaResponse> SolicitudCitaDestrezaAsync(SolicitudCitaDestrezaRequest request);

        [OperationContract(Action = "https://tempuri.org/SolicitudCitaTeorico", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        SolicitudCitaTeoricoResponse SolicitudCitaTeorico(SolicitudCitaTeoricoRequest request);

        [OperationContract(Action = "https://tempuri.org/SolicitudCitaTeorico", ReplyAction = "*")]
        Task<SolicitudCitaTeoricoResponse> SolicitudCitaTeoricoAsync(SolicitudCitaTeoricoRequest request);

        [OperationContract(Action = "https://tempuri.org/SolicitudPruebaAptitud", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        SolicitudPruebaAptitudResponse SolicitudPruebaAptitud(SolicitudPruebaAptitudRequest request);

        [OperationContract(Action = "https://tempuri.org/SolicitudPruebaAptitud", ReplyAction = "*")]
        Task<SolicitudPruebaAptitudResponse> SolicitudPruebaAptitudAsync(SolicitudPruebaAptitudRequest request);

        [OperationContract(Action = "https://tempuri.org/SolicitudTrasladoExpediente", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        SolicitudTrasladoExpedienteResponse SolicitudTrasladoExpediente(SolicitudTrasladoExpedienteRequest request);

        [OperationContract(Action = "https://tempuri.org/SolicitudTrasladoExpediente", ReplyAction = "*")]
        Task<SolicitudTrasladoExpedienteResponse> SolicitudTrasladoExpedienteAsync(SolicitudTrasladoExpedienteRequest request);

        [OperationContract(Action = "https://tempuri.org/SendSMS", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string SendSMS(string BBDD, string Mensaje, string Remitente, string[] Nombres, string[] Telefonos, Guid UsuId, Guid SecId, bool Graba);

        [OperationContract(Action = "https://tempuri.org/SendSMS", ReplyAction = "*")]
        Task<string> SendSMSAsync(string BBDD, string Mensaje, string Remitente, string[] Nombres, string[] Telefonos, Guid UsuId, Guid SecId, bool Graba);

        [OperationContract(Action = "https://tempuri.org/getSaldoSMS", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        int getSaldoSMS(string BBDD);

        [OperationContract(Action = "https://tempuri.org/getSaldoSMS", ReplyAction = "*")]
        Task<int> getSaldoSMSAsync(string BBDD);

        [OperationContract(Action = "https://tempuri.org/getBusSMS", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getBusSMS(string BBDD, DateTime Desde, DateTime Hasta, Guid UsuId, Guid SecId);

        [OperationContract(Action = "https://tempuri.org/getBusSMS", ReplyAction = "*")]
        Task<DataTable> getBusSMSAsync(string BBDD, DateTime Desde, DateTime Hasta, Guid UsuId, Guid SecId);

        [OperationContract(Action = "https://tempuri.org/getBusSMSSmR", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getBusSMSSmR(string BBDD, DateTime Desde, DateTime Hasta);

        [OperationContract(Action = "https://tempuri.org/getBusSMSSmR", ReplyAction = "*")]
        Task<DataTable> getBusSMSSmRAsync(string BBDD, DateTime Desde, DateTime Hasta);

        [OperationContract(Action = "https://tempuri.org/getDetSMSTelefonosTodos", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getDetSMSTelefonosTodos(string BBDD, DateTime Desde, DateTime Hasta, int UsuId);

        [OperationContract(Action = "https://tempuri.org/getDetSMSTelefonosTodos", ReplyAction = "*")]
        Task<DataTable> getDetSMSTelefonosTodosAsync(string BBDD, DateTime Desde, DateTime Hasta, int UsuId);

        [OperationContract(Action = "https://tempuri.org/getDetSMSTelefonos", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getDetSMSTelefonos(int SmsId);

        [OperationContract(Action = "https://tempuri.org/getDetSMSTelefonos", ReplyAction = "*")]
        Task<DataTable> getDetSMSTelefonosAsync(int SmsId);

        [OperationContract(Action = "https://tempuri.org/ActualizaEstadoSMS", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string ActualizaEstadoSMS(string BBDD, int IdPeticion);

        [OperationContract(Action = "https://tempuri.org/ActualizaEstadoSMS", ReplyAction = "*")]
        Task<string> ActualizaEstadoSMSAsync(string BBDD, int IdPeticion);

        [OperationContract(Action = "https://tempuri.org/PreparaBackup", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        PreparaBBDDRespuesta PreparaBackup(string BBDD);

        [OperationContract(Action = "https://tempuri.org/PreparaBackup", ReplyAction = "*")]
        Task<PreparaBBDDRespuesta> PreparaBackupAsync(string BBDD);

        [OperationContract(Action = "https://tempuri.org/ReciclarBackup", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        void ReciclarBackup(string BBDD, string NombreAleatorio);

        [OperationContract(Action = "https://tempuri.org/ReciclarBackup", ReplyAction = "*")]
        Task ReciclarBackupAsync(string BBDD, string NombreAleatorio);

        [OperationContract(Action = "https://tempuri.org/CrearBBDD", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        void CrearBBDD(string NuevaBBDD, string SubFijo);

        [OperationContract(Action = "https://tempuri.org/CrearBBDD", ReplyAction = "*")]
        Task CrearBBDDAsync(string NuevaBBDD, string SubFijo);

        [OperationContract(Action = "https://tempuri.org/SeccionesBBDD", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        void SeccionesBBDD(string NuevaBBDD, string Nombre);

        [OperationContract(Action = "https://tempuri.org/SeccionesBBDD", ReplyAction = "*")]
        Task SeccionesBBDDAsync(string NuevaBBDD, string Nombre);

        [OperationContract(Action = "https://tempuri.org/ProximaBBDD", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string ProximaBBDD();

        [OperationContract(Action = "https://tempuri.org/ProximaBBDD", ReplyAction = "*")]
        Task<string> ProximaBBDDAsync();

        [OperationContract(Action = "https://tempuri.org/getScriptsFiles", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        getScriptsFilesResultado[] getScriptsFiles(string BBDD, string AppVersion, string dbVersion);

        [OperationContract(Action = "https://tempuri.org/getScriptsFiles", ReplyAction = "*")]
        Task<getScriptsFilesResultado[]> getScriptsFilesAsync(string BBDD, string AppVersion, string dbVersion);

        [OperationContract(Action = "https://tempuri.org/getDataTableScripts", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getDataTableScripts(string BBDD, string AppVersion, string dbVersion);

        [OperationContract(Action = "https://tempuri.org/getDataTableScripts", ReplyAction = "*")]
        Task<DataTable> getDataTableScriptsAsync(string BBDD, string AppVersion, string dbVersion);

        [OperationContract(Action = "https://tempuri.org/getDataTableTablasChecksum", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getDataTableTablasChecksum(string BBDD);

        [OperationContract(Action = "https://tempuri.org/getDataTableTablasChecksum", ReplyAction = "*")]
        Task<DataTable> getDataTableTablasChecksumAsync(string BBDD);

        [OperationContract(Action = "https://tempuri.org/getDataTableChecksumTabla", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getDataTableChecksumTabla(string BBDD, string campoId, string tabla);

        [OperationContract(Action = "https://tempuri.org/getDataTableChecksumTabla", ReplyAction = "*")]
        Task<DataTable> getDataTableChecksumTablaAsync(string BBDD, string campoId, string tabla);

        [OperationContract(Action = "https://tempuri.org/getDataTableChecksumLast1HChanges", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getDataTableChecksumLast1HChanges(string BBDD, Guid ATaLdbId);

        [OperationContract(Action = "https://tempuri.org/getDataTableChecksumLast1HChanges", ReplyAction = "*")]
        Task<DataTable> getDataTableChecksumLast1HChangesAsync(string BBDD, Guid ATaLdbId);

        [OperationContract(Action = "https://tempuri.org/HayActualizacionBBDD", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        HayActualizacionBBDDRespuesta HayActualizacionBBDD(InfoVersionBBDD mInfoVersionBBDD);

        [OperationContract(Action = "https://tempuri.org/HayActualizacionBBDD", ReplyAction = "*")]
        Task<HayActualizacionBBDDRespuesta> HayActualizacionBBDDAsync(InfoVersionBBDD mInfoVersionBBDD);

        [OperationContract(Action = "https://tempuri.org/BorrarDatosPrueba", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        void BorrarDatosPrueba(string BBDD);

        [OperationContract(Action = "https://tempuri.org/BorrarDatosPrueba", ReplyAction = "*")]
        Task BorrarDatosPruebaAsync(string BBDD);

        [OperationContract(Action = "https://tempuri.org/Ping", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string Ping();

        [OperationContract(Action = "https://tempuri.org/Ping", ReplyAction = "*")]
        Task<string> PingAsync();

        [OperationContract(Action = "https://tempuri.org/Alive", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        bool Alive();

        [OperationContract(Action = "https://tempuri.org/Alive", ReplyAction = "*")]
        Task<bool> AliveAsync();

        [OperationContract(Action = "https://tempuri.org/AhoraTicksUTC", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        long AhoraTicksUTC();

        [OperationContract(Action = "https://tempuri.org/AhoraTicksUTC", ReplyAction = "*")]
        Task<long> AhoraTicksUTCAsync();

        [OperationContract(Action = "https://tempuri.org/AhoraTicks", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        long AhoraTicks();

        [OperationContract(Action = "https://tempuri.org/AhoraTicks", ReplyAction = "*")]
        Task<long> AhoraTicksAsync();

        [OperationContract(Action = "https://tempuri.org/Ahora", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DateTime Ahora();

        [OperationContract(Action = "https://tempuri.org/Ahora", ReplyAction = "*")]
        Task<DateTime> AhoraAsync();

        [OperationContract(Action = "https://tempuri.org/GetIP", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string GetIP();

        [OperationContract(Action = "https://tempuri.org/GetIP", ReplyAction = "*")]
        Task<string> GetIPAsync();

        [OperationContract(Action = "https://tempuri.org/AccesoAE", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        AccesoAERespuesta AccesoAE(string AE, string Password);

        [OperationContract(Action = "https://tempuri.org/AccesoAE", ReplyAction = "*")]
        Task<AccesoAERespuesta> AccesoAEAsync(string AE, string Password);

        [OperationContract(Action = "https://tempuri.org/AutoescuelaDeAlta", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        bool AutoescuelaDeAlta(string BBDD);

        [OperationContract(Action = "https://tempuri.org/AutoescuelaDeAlta", ReplyAction = "*")]
        Task<bool> AutoescuelaDeAltaAsync(string BBDD);

        [OperationContract(Action = "https://tempuri.org/RegistraError", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        RegistraErrorResponse RegistraError(RegistraErrorRequest request);

        [OperationContract(Action = "https://tempuri.org/RegistraError", ReplyAction = "*")]
        Task<RegistraErrorResponse> RegistraErrorAsync(RegistraErrorRequest request);

        [OperationContract(Action = "https://tempuri.org/RegistraLogin", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        Guid RegistraLogin(string BBDD, Guid SecIdSeleccionada, Guid UsuIdSeleccionada, string Maquina, string AppVersion, string IdRemoto, string TablasNoSync);

        [OperationContract(Action = "https://tempuri.org/RegistraLogin", ReplyAction = "*")]
        Task<Guid> RegistraLoginAsync(string BBDD, Guid SecIdSeleccionada, Guid UsuIdSeleccionada, string Maquina, string AppVersion, string IdRemoto, string TablasNoSync);

        [OperationContract(Action = "https://tempuri.org/getInicioConexiones", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getInicioConexiones(string BBDD);

        [OperationContract(Action = "https://tempuri.org/getInicioConexiones", ReplyAction = "*")]
        Task<DataTable> getInicioConexionesAsync(string BBDD);

        [OperationContract(Action = "https://tempuri.org/getDataTableNoticias", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getDataTableNoticias();

        [OperationContract(Action = "https://tempuri.org/getDataTableNoticias", ReplyAction = "*")]
        Task<DataTable> getDataTableNoticiasAsync();

        [OperationContract(Action = "https://tempuri.org/getDataTableBusNoticias", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getDataTableBusNoticias(DateTime Desde, DateTime Hasta, bool IsNotActivo);

        [OperationContract(Action = "https://tempuri.org/getDataTableBusNoticias", ReplyAction = "*")]
        Task<DataTable> getDataTableBusNoticiasAsync(DateTime Desde, DateTime Hasta, bool IsNotActivo);

        [OperationContract(Action = "https://tempuri.org/getDataTableDetNoticias", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getDataTableDetNoticias(Guid NotId);

        [OperationContract(Action = "https://tempuri.org/getDataTableDetNoticias", ReplyAction = "*")]
        Task<DataTable> getDataTableDetNoticiasAsync(Guid NotId);

        [OperationContract(Action = "https://tempuri.org/getDataTablePathners", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getDataTablePathners(string BBDD, string ParCheckSum);

        [OperationContract(Action = "https://tempuri.org/getDataTablePathners", ReplyAction = "*")]
        Task<DataTable> getDataTablePathnersAsync(string BBDD, string ParCheckSum);

        [OperationContract(Action = "https://tempuri.org/getPassPolicity", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        PassPolicities getPassPolicity(string CheckSum);

        [OperationContract(Action = "https://tempuri.org/getPassPolicity", ReplyAction = "*")]
        Task<PassPolicities> getPassPolicityAsync(string CheckSum);

        [OperationContract(Action = "https://tempuri.org/GetIpRemoto", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string GetIpRemoto(int Session);

        [OperationContract(Action = "https://tempuri.org/GetIpRemoto", ReplyAction = "*")]
        Task<string> GetIpRemotoAsync(int Session);

        [OperationContract(Action = "https://tempuri.org/GetLicApp", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        int GetLicApp(string BBDD);

        [OperationContract(Action = "https://tempuri.org/GetLicApp", ReplyAction = "*")]
        Task<int> GetLicAppAsync(string BBDD);

        [OperationContract(Action = "https://tempuri.org/NextFrSNumeracion", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        int NextFrSNumeracion(string BBDD, Guid FrSId, string FrSPrefijo, int FrSPaso);

        [OperationContract(Action = "https://tempuri.org/NextFrSNumeracion", ReplyAction = "*")]
        Task<int> NextFrSNumeracionAsync(string BBDD, Guid FrSId, string FrSPrefijo, int FrSPaso);

        [OperationContract(Action = "https://tempuri.org/UpdateFraSeries", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        int UpdateFraSeries(string BBDD, Guid FrSId, int FrSNumeracionFra, int FrSNumeracionRec, string FrSNombre, string FrSCabecera, int FrSNumeracionAlb, string FrSPrefijoFra, string FrSPrefijoAlb, string FrSPrefijoRec);

        [OperationContract(Action = "https://tempuri.org/UpdateFraSeries", ReplyAction = "*")]
        Task<int> UpdateFraSeriesAsync(string BBDD, Guid FrSId, int FrSNumeracionFra, int FrSNumeracionRec, string FrSNombre, string FrSCabecera, int FrSNumeracionAlb, string FrSPrefijoFra, string FrSPrefijoAlb, string FrSPrefijoRec);

        [OperationContract(Action = "https://tempuri.org/setNumeraciones", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        int setNumeraciones(string BBDD, Guid TipId, Guid SecId, int Unidades);

        [OperationContract(Action = "https://tempuri.org/setNumeraciones", ReplyAction = "*")]
        Task<int> setNumeracionesAsync(string BBDD, Guid TipId, Guid SecId, int Unidades);

        [OperationContract(Action = "https://tempuri.org/RegistrarInforme", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        bool RegistrarInforme(string identificadorEquipoMD5, string informeHtml, string BBDD, string Maquina);

        [OperationContract(Action = "https://tempuri.org/RegistrarInforme", ReplyAction = "*")]
        Task<bool> RegistrarInformeAsync(string identificadorEquipoMD5, string informeHtml, string BBDD, string Maquina);

        [OperationContract(Action = "https://tempuri.org/GetHashTablasFijas", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable GetHashTablasFijas(string BBDD);

        [OperationContract(Action = "https://tempuri.org/GetHashTablasFijas", ReplyAction = "*")]
        Task<DataTable> GetHashTablasFijasAsync(string BBDD);

        [OperationContract(Action = "https://tempuri.org/GetContenidoTablasFijas", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataSet GetContenidoTablasFijas(string BBDD, string[] TablasFijas);

        [OperationContract(Action = "https://tempuri.org/GetContenidoTablasFijas", ReplyAction = "*")]
        Task<DataSet> GetContenidoTablasFijasAsync(string BBDD, string[] TablasFijas);

        [OperationContract(Action = "https://tempuri.org/SincronizadorRecibir", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        void SincronizadorRecibir(InfoVersionBBDD mInfoVersionBBDD, System.Data.DataTable dt);

        [OperationContract(Action = "https://tempuri.org/SincronizadorRecibir", ReplyAction = "*")]
        Task SincronizadorRecibirAsync(InfoVersionBBDD mInfoVersionBBDD, System.Data.DataTable dt);

        [OperationContract(Action = "https://tempuri.org/SincronizadorEnviar", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        RespuestaSincronizadorEnviar SincronizadorEnviar(InfoVersionBBDD mInfoVersionBBDD);

        [OperationContract(Action = "https://tempuri.org/SincronizadorEnviar", ReplyAction = "*")]
        Task<RespuestaSincronizadorEnviar> SincronizadorEnviarAsync(InfoVersionBBDD mInfoVersionBBDD);

        [OperationContract(Action = "https://tempuri.org/ReparaSincronizado", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        ReparaSincronizadoResponse ReparaSincronizado(ReparaSincronizadoRequest request);

        [OperationContract(Action = "https://tempuri.org/ReparaSincronizado", ReplyAction = "*")]
        Task<ReparaSincronizadoResponse> ReparaSincronizadoAsync(ReparaSincronizadoRequest request);

        [OperationContract(Action = "https://tempuri.org/PropagaGuid", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        bool PropagaGuid(string BBDD, Guid ATaId, string ATaTabla);

        [OperationContract(Action = "https://tempuri.org/PropagaGuid", ReplyAction = "*")]
        Task<bool> PropagaGuidAsync(string BBDD, Guid ATaId, string ATaTabla);

        [OperationContract(Action = "https://tempuri.org/LimpiaTablas", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        bool LimpiaTablas(string BBDD);

        [OperationContract(Action = "https://tempuri.org/LimpiaTablas", ReplyAction = "*")]
        Task<bool> LimpiaTablasAsync(string BBDD);

        [OperationContract(Action = "https://tempuri.org/AccesoSuper", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        AccesoSuperRespuesta AccesoSuper(string Nombre, string Password);

        [OperationContract(Action = "https://tempuri.org/AccesoSuper", ReplyAction = "*")]
        Task<AccesoSuperRespuesta> AccesoSuperAsync(string Nombre, string Password);

        [OperationContract(Action = "https://tempuri.org/ActualizaAutoescuela", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        void ActualizaAutoescuela(string BBDD);

        [OperationContract(Action = "https://tempuri.org/ActualizaAutoescuela", ReplyAction = "*")]
        Task ActualizaAutoescuelaAsync(string BBDD);

        [OperationContract(Action = "https://tempuri.org/setSuperPassword", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string setSuperPassword(Guid SUsId, string Old, string New, string New2);

        [OperationContract(Action = "https://tempuri.org/setSuperPassword", ReplyAction = "*")]
        Task<string> setSuperPasswordAsync(Guid SUsId, string Old, string New, string New2);

        [OperationContract(Action = "https://tempuri.org/getBusInformes", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getBusInformes(string Nombre, string BBDD, string Maquina, string Informe);

        [OperationContract(Action = "https://tempuri.org/getBusInformes", ReplyAction = "*")]
        Task<DataTable> getBusInformesAsync(string Nombre, string BBDD, string Maquina, string Informe);

        [OperationContract(Action = "https://tempuri.org/getBusAutoescuelas", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getBusAutoescuelas(int Activo, string Nombre, object TipCode, object ParCode, object ProCode, object EntCode, object SUsId, string FiltroFecha, DateTime Desde, DateTime Hasta);

        [OperationContract(Action = "https://tempuri.org/getBusAutoescuelas", ReplyAction = "*")]
        Task<DataTable> getBusAutoescuelasAsync(int Activo, string Nombre, object TipCode, object ParCode, object ProCode, object EntCode, object SUsId, string FiltroFecha, DateTime Desde, DateTime Hasta);

        [OperationContract(Action = "https://tempuri.org/getDetSmsRecargas", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getDetSmsRecargas(Guid SmRId);

        [OperationContract(Action = "https://tempuri.org/getDetSmsRecargas", ReplyAction = "*")]
        Task<DataTable> getDetSmsRecargasAsync(Guid SmRId);

        [OperationContract(Action = "https://tempuri.org/getDetNoticias", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getDetNoticias(Guid NotId);

        [OperationContract(Action = "https://tempuri.org/getDetNoticias", ReplyAction = "*")]
        Task<DataTable> getDetNoticiasAsync(Guid NotId);

        [OperationContract(Action = "https://tempuri.org/getDetAutoescuelas", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataSet getDetAutoescuelas(Guid AutId);

        [OperationContract(Action = "https://tempuri.org/getDetAutoescuelas", ReplyAction = "*")]
        Task<DataSet> getDetAutoescuelasAsync(Guid AutId);

        [OperationContract(Action = "https://tempuri.org/DataSetManager", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        int DataSetManager(DataSet ds, bool EliminaInexistentes);

        [OperationContract(Action = "https://tempuri.org/DataSetManager", ReplyAction = "*")]
        Task<int> DataSetManagerAsync(DataSet ds, bool EliminaInexistentes);

        [OperationContract(Action = "https://tempuri.org/DataTableManager", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        int DataTableManager(DataTable dt, bool EliminaInexistentes);

        [OperationContract(Action = "https://tempuri.org/DataTableManager", ReplyAction = "*")]
        Task<int> DataTableManagerAsync(DataTable dt, bool EliminaInexistentes);

        [OperationContract(Action = "https://tempuri.org/LimpiaLogGenerales", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        int LimpiaLogGenerales();

        [OperationContract(Action = "https://tempuri.org/LimpiaLogGenerales", ReplyAction = "*")]
        Task<int> LimpiaLogGeneralesAsync();

        [OperationContract(Action = "https://tempuri.org/getDTConexionesGenerales", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getDTConexionesGenerales(int ParCode);

        [OperationContract(Action = "https://tempuri.org/getDTConexionesGenerales", ReplyAction = "*")]
        Task<DataTable> getDTConexionesGeneralesAsync(int ParCode);

        [OperationContract(Action = "https://tempuri.org/getSqlPendientes", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable getSqlPendientes(Guid LogId);

        [OperationContract(Action = "https://tempuri.org/getSqlPendientes", ReplyAction = "*")]
        Task<DataTable> getSqlPendientesAsync(Guid LogId);

        [OperationContract(Action = "https://tempuri.org/setSqlPendiente", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        setSqlPendienteResponse setSqlPendiente(setSqlPendienteRequest request);

        [OperationContract(Action = "https://tempuri.org/setSqlPendiente", ReplyAction = "*")]
        Task<setSqlPendienteResponse> setSqlPendienteAsync(setSqlPendienteRequest request);

        [OperationContract(Action = "https://tempuri.org/setPedirSql", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        int setPedirSql(Guid LogId, string Sql, string TipoDatos);

        [OperationContract(Action = "https://tempuri.org/setPedirSql", ReplyAction = "*")]
        Task<int> setPedirSqlAsync(Guid LogId, string Sql, string TipoDatos);

        [OperationContract(Action = "https://tempuri.org/getPedirSql", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        getPedirSqlResponse getPedirSql(getPedirSqlRequest request);

        [OperationContract(Action = "https://tempuri.org/getPedirSql", ReplyAction = "*")]
        Task<getPedirSqlResponse> getPedirSqlAsync(getPedirSqlRequest request);

        [OperationContract(Action = "https://tempuri.org/delPedirSql", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        void delPedirSql(int PSLCode);

        [OperationContract(Action = "https://tempuri.org/delPedirSql", ReplyAction = "*")]
        Task delPedirSqlAsync(int PSLCode);

        [OperationContract(Action = "https://tempuri.org/UpdatePerdirSql", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        int UpdatePerdirSql(System.Data.DataTable dt, string BBDD);

        [OperationContract(Action = "https://tempuri.org/UpdatePerdirSql", ReplyAction = "*")]
        Task<int> UpdatePerdirSqlAsync(System.Data.DataTable dt, string BBDD);

        [OperationContract(Action = "https://tempuri.org/SendWSHandlerBBDD", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        int SendWSHandlerBBDD(string Mensaje, string BBDD);

        [OperationContract(Action = "https://tempuri.org/SendWSHandlerBBDD", ReplyAction = "*")]
        Task<int> SendWSHandlerBBDDAsync(string Mensaje, string BBDD);

        [OperationContract(Action = "https://tempuri.org/SendWSHandlerLogId", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        int SendWSHandlerLogId(string Mensaje, Guid LogId);

        [OperationContract(Action = "https://tempuri.org/SendWSHandlerLogId", ReplyAction = "*")]
        Task<int> SendWSHandlerLogIdAsync(string Mensaje, Guid LogId);

        [OperationContract(Action = "https://tempuri.org/getDataEnvioEmail", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        System.Data.DataTable getDataEnvioEmail();

        [OperationContract(Action = "https://tempuri.org/getDataEnvioEmail", ReplyAction = "*")]
        Task<System.Data.DataTable> getDataEnvioEmailAsync();

        [OperationContract(Action = "https://tempuri.org/EnviarEmail", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        void EnviarEmail(Guid EMaId, string Titulo, string Destinatario, Guid SUsIdSeleccionada, System.Data.DataTable dtBase);

        [OperationContract(Action = "https://tempuri.org/EnviarEmail", ReplyAction = "*")]
        Task EnviarEmailAsync(Guid EMaId, string Titulo, string Destinatario, Guid SUsIdSeleccionada, System.Data.DataTable dtBase);

        [OperationContract(Action = "https://tempuri.org/setConfig", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        bool setConfig(string BBDD, string CfgCode, string Valor);

        [OperationContract(Action = "https://tempuri.org/setConfig", ReplyAction = "*")]
        Task<bool> setConfigAsync(string BBDD, string CfgCode, string Valor);

        [OperationContract(Action = "https://tempuri.org/setConfigInt", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        bool setConfigInt(string BBDD, string CfgCode, int ValorInt);

        [OperationContract(Action = "https://tempuri.org/setConfigInt", ReplyAction = "*")]
        Task<bool> setConfigIntAsync(string BBDD, string CfgCode, int ValorInt);

        [OperationContract(Action = "https://tempuri.org/getConfig", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string getConfig(string BBDD, string CfgCode);

        [OperationContract(Action = "https://tempuri.org/getConfig", ReplyAction = "*")]
        Task<string> getConfigAsync(string BBDD, string CfgCode);

        [OperationContract(Action = "https://tempuri.org/getConfigInt", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        int getConfigInt(string BBDD, string CfgCode);

        [OperationContract(Action = "https://tempuri.org/getConfigInt", ReplyAction = "*")]
        Task<int> getConfigIntAsync(string BBDD, string CfgCode);

        // Sin XmlSerializerFormat: XmlSerializer no admite Dictionary.
        [OperationContract(Action = "https://tempuri.org/SincroSubir", ReplyAction = "*")]
        Task SincroSubir(System.Collections.Generic.Dictionary<string, string> Datos, Guid LdbId, string BBDDAlias);

        [OperationContract(Action = "https://tempuri.org/sincronizadorEnviar", ReplyAction = "*")]
        bool sincronizadorEnviar(DataTable DtHashTable, Guid LdbId, string BBDDAlias, Guid NextLdbId, DateTime FechaHora, byte[] BytesZip, Guid[] LdbIds, int[] LdtIds);

        [OperationContract(Action = "https://tempuri.org/SynDescargarTablasFijas", ReplyAction = "*")]
        Task<System.Xml.XmlDocument> SynDescargarTablasFijas(Guid LdbId, string AppVersion, string CheckSums, Guid LdbIdSync, bool Completo);

        [OperationContract(Action = "https://tempuri.org/GuardaSolicitudPruebaAptitud", ReplyAction = "*")]
        Task GuardaSolicitudPruebaAptitud(Guid LdbId, string Cabecera, string Solicitud, bool ConDomicilio);

        [OperationContract(Action = "https://tempuri.org/GuardaSolicitudTrasladoExpediente", ReplyAction = "*")]
        Task GuardaSolicitudTrasladoExpediente(Guid LdbId, string Cabecera, string Solicitud);

        [OperationContract(Action = "https://tempuri.org/InsertWSSelect", ReplyAction = "*")]
        Task<System.Xml.Linq.XElement[]> InsertWSSelect(string Consulta, string Tabla, Guid LdbId, Guid Id, string Cabecera, params string[] Parametros);

        [OperationContract(Action = "https://tempuri.org/getCajasMovimientos", ReplyAction = "*")]
        Task<DataSet> getCajasMovimientos(DateTime Desde, DateTime Hasta, bool Cargo, bool Pago, bool GCargo, bool GPago, object SecIdMovi, object SecId, object GruId, object UsuId, object FPaId, object TipId, object PerId, object ConId, bool SoloNoArqueado, object ArqId, object CliId,
            Guid LdbId, string Cabecera, string Desc, string Importe14, string Importe21, string ImporteTotal, string Vehiculo, string Alumno, string DoiUsuario, string Cargo2, string Pago2, string GCargo2, string GPago2, string RecCob2,
            string Fecha2, string TiM2, string Mensaje, string Documento, string TFaPluralLU, string TFaTipLU, string TmpTGId, string Comentario, string IdSerVeh, string IdServicioDepositado, string Serie, string Modelo, string IdTramitacion, string TipoPago, string IdDevolucion);

        [OperationContract(Action = "https://tempuri.org/getCajasBusArqueos", ReplyAction = "*")]
        Task<DataTable> getCajasBusArqueos(DateTime Desde, DateTime Hasta, object SecId, object UsuId, object FPaId, object CreadorUsuId, Guid LdbId, string Cabecera, string DoiUsuario);

        [OperationContract(Action = "https://tempuri.org/getArqueoLineas", ReplyAction = "*")]
        Task<System.Xml.Linq.XElement> getArqueoLineas(Guid LdbId, string Cabecera);

        [OperationContract(Action = "https://tempuri.org/esArqueoUltimo", ReplyAction = "*")]
        Task<System.Xml.Linq.XElement> esArqueoUltimo(Guid LdbId);

        [OperationContract(Action = "https://tempuri.org/getFechaArqueoUltimo", ReplyAction = "*")]
        Task<object> getFechaArqueoUltimo(object ArqSecId, object ArqUsuId, Guid LdbId);

        [OperationContract(Action = "https://tempuri.org/getArqueosFechaAntertior", ReplyAction = "*")]
        Task<object> getArqueosFechaAntertior(DateTime Fecha, object SecId, object UsuId, Guid LdbId, string Cabecera);
    }
}
