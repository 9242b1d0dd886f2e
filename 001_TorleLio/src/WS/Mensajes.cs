namespace TorleLio.WS
{
    using System.ServiceModel;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;

    [MessageContract(WrapperName="BusquedaAspirantesCirculacion", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class BusquedaAspirantesCirculacionRequest
    {
    }
    
    [MessageContract(WrapperName="BusquedaAspirantesCirculacionResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class BusquedaAspirantesCirculacionResponse
    {
    }
    
    [MessageContract(WrapperName="BusquedaAspirantesDestreza", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class BusquedaAspirantesDestrezaRequest
    {
    }
    
    [MessageContract(WrapperName="BusquedaAspirantesDestrezaResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class BusquedaAspirantesDestrezaResponse
    {
    }
    
    [MessageContract(WrapperName="BusquedaAspirantesTeorico", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class BusquedaAspirantesTeoricoRequest
    {
    }
    
    [MessageContract(WrapperName="BusquedaAspirantesTeoricoResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class BusquedaAspirantesTeoricoResponse
    {
    }
    
    [MessageContract(WrapperName="SolicitudCitaCirculacion", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class SolicitudCitaCirculacionRequest
    {
    }
    
    [MessageContract(WrapperName="SolicitudCitaCirculacionResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class SolicitudCitaCirculacionResponse
    {
    }
    
    [MessageContract(WrapperName="SolicitudCitaDestreza", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class SolicitudCitaDestrezaRequest
    {
    }
    
    [MessageContract(WrapperName="SolicitudCitaDestrezaResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class SolicitudCitaDestrezaResponse
    {
    }
    
    [MessageContract(WrapperName="SolicitudCitaTeorico", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class SolicitudCitaTeoricoRequest
    {
    }
    
    [MessageContract(WrapperName="SolicitudCitaTeoricoResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class SolicitudCitaTeoricoResponse
    {
    }
    
    [MessageContract(WrapperName="ConsultarNotasAspirantes", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class ConsultarNotasAspirantesRequest
    {
    }
    
    [MessageContract(WrapperName="ConsultarNotasAspirantesResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class ConsultarNotasAspirantesResponse
    {
    }
    
    [MessageContract(WrapperName="GestionAutorizados", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class GestionAutorizadosRequest
    {
    }
    
    [MessageContract(WrapperName="GestionAutorizadosResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class GestionAutorizadosResponse
    {
    }
    
    [MessageContract(WrapperName="setSqlPendiente", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class setSqlPendienteRequest
    {
    }
    
    [MessageContract(WrapperName="setSqlPendienteResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class setSqlPendienteResponse
    {
    }
    
    [MessageContract(WrapperName="ConsultaCitas", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class ConsultaCitasRequest
    {
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=0)]
        public identificacion identificacion;
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=1)]
        public System.DateTime fechaInicial;
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=2)]
        public System.DateTime fechaFinal;
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=3)]
        public string tipoCita;
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=4)]
        public string doiAspirante;
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=5)]
        public bool solicitaJustificante;
    }
    
    [MessageContract(WrapperName="ConsultaCitasResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class ConsultaCitasResponse
    {
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=0)]
        public respuestaConsultaCitas respuestaConsultaCitas;
    }
    
    [MessageContract(WrapperName="ComprobarTramitabilidad", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class ComprobarTramitabilidadRequest
    {
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=0)]
        public identificacion identificacion;
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=1)]
        public tramitabilidad tramitabilidad;
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=2)]
        public bool trasladoExpediente;
    }
    
    [MessageContract(WrapperName="ComprobarTramitabilidadResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class ComprobarTramitabilidadResponse
    {
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=0)]
        public respuestaTramitabilidad respuestaTramitabilidad;
    }
    
    [MessageContract(WrapperName="SolicitudPruebaAptitud", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class SolicitudPruebaAptitudRequest
    {
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=0)]
        public identificacion identificacion;
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=1)]
        public tramitabilidad tramitabilidad;
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=2)]
        public solicitud solicitud;
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=3)]
        public documento[] documentos;
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=4)]
        public bool generaJustificante;
        
        // Datos locales de la solicitud (tabla de solicitudes); no van en el mensaje.
        public object PSiId;
        public object PSoCode;
        public object TFaCodMed;
        public string SolSolObs = string.Empty;
        public bool CarNeces;
        public bool CarIntro;
        public bool VeCoAccE;
        public bool VeCoAccP;
    }
    
    [MessageContract(WrapperName="SolicitudPruebaAptitudResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class SolicitudPruebaAptitudResponse
    {
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=0)]
        public respuestaPruebaAptitud respuestaPruebaAptitud;
    }
    
    [MessageContract(WrapperName="SolicitudTrasladoExpediente", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class SolicitudTrasladoExpedienteRequest
    {
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=0)]
        public identificacion identificacion;
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=1)]
        public tramitabilidad tramitabilidad;
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=2)]
        public datosSolicitudTraslado datosSolicitud;
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=3)]
        public bool generaJustificante;
        
        // Datos locales del traslado (tabla de traslados); no van en el mensaje.
        public object SerNoDis;
        public object PSoCode;
        public string TraSolObs = string.Empty;
    }
    
    [MessageContract(WrapperName="SolicitudTrasladoExpedienteResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class SolicitudTrasladoExpedienteResponse
    {
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=0)]
        public respuestaTrasladoExpediente respuestaTrasladoExpediente;
    }
}
