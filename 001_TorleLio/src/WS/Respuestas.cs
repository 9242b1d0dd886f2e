using System;
using System.Data;
using System.Runtime.Serialization;

namespace TorleLio.WS
{
    /// <summary>Respuesta de HayActualizacionBBDD.</summary>
    [DataContract(Namespace = "https://tempuri.org/")]
    public enum HayActualizacionBBDDRespuesta
    {
        [EnumMember]
        RestaurarBBDD
    }

    /// <summary>Lote de cambios del servidor; Finalizado indica que no quedan más.</summary>
    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class RespuestaSincronizadorEnviar
    {
        [DataMember] public DataTable dt;
        [DataMember] public bool Finalizado;
        [DataMember] public DateTime FechaSincronizado;
    }

    /// <summary>Copia de seguridad preparada en el servidor para su descarga.</summary>
    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class PreparaBBDDRespuesta
    {
        [DataMember] public string Url;
        [DataMember] public string Fichero;
        [DataMember] public string UrlAux;
        [DataMember] public string FicheroAux;
        [DataMember] public DateTime Fecha;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class getScriptsFilesResultado
    {
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class AccesoAERespuesta
    {
        [DataMember] public string Error;
        [DataMember] public string BBDD;
    }

    /// <summary>Resultado del acceso de superusuario. AccesoAutenticacion y OpcionesSistema son campos: se rellenan por out/ref.</summary>
    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class AccesoSuperRespuesta
    {
        [DataMember] public Guid SUsId;
        [DataMember] public int SUsParCode;
        [DataMember] public string Error;
        [DataMember] public string MensajeCambioPassword;
        [DataMember] public string AccesoAutenticacion;
        [DataMember] public string[] OpcionesSistema;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class identificacion
    {
        [DataMember] public string doiUsuario;
        [DataMember] public string codigoSecAutoescuela;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class tramitabilidad
    {
        [DataMember] public string documento;
        [DataMember] public DateTime fechaNacimiento;
        [DataMember] public string tipoPermiso;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class solicitud
    {
        [DataMember] public datosDomicilio datosDomicilio;
        [DataMember] public datosPersonales datosPersonales;
        [DataMember] public datosSolicitud datosSolicitud;
        [DataMember] public cap cap;
        [DataMember] public exenciones exenciones;
        [DataMember] public reconocimientoMedico reconocimientoMedico;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class datosDomicilio
    {
        [DataMember] public string tipoViaINE;
        [DataMember] public string nombreVia;
        [DataMember] public string numero;
        [DataMember] public string km;
        [DataMember] public string hm;
        [DataMember] public string bloque;
        [DataMember] public string portal;
        [DataMember] public string escalera;
        [DataMember] public string planta;
        [DataMember] public string puerta;
        [DataMember] public string codigoPostal;
        [DataMember] public string provincia;
        [DataMember] public string municipio;
        [DataMember] public string poblacion;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class datosPersonales
    {
        [DataMember] public string nombre;
        [DataMember] public string primerApellido;
        [DataMember] public string segundoApellido;
        [DataMember] public string sexo;
        [DataMember] public string pais;
        [DataMember] public string nacionalidad;
        [DataMember] public string numeroTelefono;
        [DataMember] public string correoElectronico;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class datosSolicitud
    {
        [DataMember] public string tasa;
        [DataMember] public string idioma;
        [DataMember] public string cambioMarchas;
        [DataMember] public bool tieneC1;
        [DataMember] public bool tieneAM;
        [DataMember] public string profesor;
        [DataMember] public string vehiculo;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class datosSolicitudTraslado
    {
        [DataMember] public string tasa;
        [DataMember] public string idioma;
        [DataMember] public string cambioMarchas;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class cap
    {
        [DataMember] public bool capOrdinario;
        [DataMember] public bool capAcelerado;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class exenciones
    {
        [DataMember] public bool teoricoComun;
        [DataMember] public bool especifico;
        [DataMember] public bool destreza;
        [DataMember] public bool circulacion;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class reconocimientoMedico
    {
        [DataMember] public string codigoCentro;
        [DataMember] public bool lentes;
        [DataMember] public bool condicionesRestrictivas;
        [DataMember] public bool validezLimitada;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class documento
    {
        [DataMember] public string tipoDocumento;
        [DataMember] public string nombreArchivo;
        [DataMember] public string tipoArchivo;
        [DataMember] public byte[] contenido;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class error
    {
        [DataMember] public string codigo;
        [DataMember] public string descripcion;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class datosSolicitudComplementarios
    {
        [DataMember] public string idSolicitud;
        [DataMember] public DateTime fechaSolicitud;
        [DataMember] public string codigoReconocimientoMedico;
        [DataMember] public bool lentes;
        [DataMember] public bool condicionesRestrictivas;
        [DataMember] public bool validezLimitada;
        [DataMember] public string siguientePrueba;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class respuestaTramitabilidad
    {
        [DataMember] public int numErrores;
        [DataMember] public error[] errores;
        [DataMember] public solicitud solicitud;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class respuestaPruebaAptitud
    {
        [DataMember] public int numErrores;
        [DataMember] public error[] errores;
        [DataMember] public datosSolicitudComplementarios datosSolicitudComplementarios;
        [DataMember] public string justificantePDF;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class respuestaTrasladoExpediente
    {
        [DataMember] public int numErrores;
        [DataMember] public error[] errores;
        [DataMember] public datosSolicitudComplementarios datosSolicitudComplementarios;
        [DataMember] public string justificantePDF;
        [DataMember] public string fechaSolicitudTrasladada;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class respuestaConsultaCitas
    {
        [DataMember] public int numErrores;
        [DataMember] public fechaCita[] fechaCita;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class fechaCita
    {
        [DataMember] public DateTime fechaPeticionCita;
        [DataMember] public int numeroAlumnos;
        [DataMember] public citaciones[] listadoCitaciones;
    }

    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class citaciones
    {
        [DataMember] public DateTime fechaExamen;
        [DataMember] public string horaExamen;
        [DataMember] public string aula;
        [DataMember] public string circuito;
        [DataMember] public string doiProfesor;
        [DataMember] public string estado;
        [DataMember] public string examinador;
        [DataMember] public string matricula;
    }
}

namespace TorleLio
{
    /// <summary>Versión y estado de sincronización de la base de datos local que se envía al servicio.</summary>
    [DataContract(Namespace = "https://tempuri.org/")]
    public partial class InfoVersionBBDD
    {
        [DataMember] public string BBDD;
        [DataMember] public Guid LdbId;
        [DataMember] public DateTime FechaSincronizado;
        [DataMember] public string AppVersion;
        [DataMember] public string dbVersion;
        [DataMember] public string dbVersionEspecifica;
        [DataMember] public string Maquina;
    }
}
