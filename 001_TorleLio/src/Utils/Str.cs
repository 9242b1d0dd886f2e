namespace TorleLio
{
    /// <summary>
    /// Textos de la conexión con el servidor.
    /// </summary>
    public static class Str
    {
        /// <summary>Órdenes del canal websocket (en minúsculas, como se comparan).</summary>
        public static class Comandos
        {
            public const string LoQueHay = "loquehay";
            public const string Ping = "ping";
            public const string Pong = "pong";
            public const string YaTeEnvio = "yateenvio ";
            public const string Update = "update";
            public const string SolicitoActualizar = "solicitoactualizar";
            public const string ActualizarVersion = "actualizarversion";
            public const string CambioBase = "cambiobase";
            public const string MensajeConClave = "mensajeconclave";
            public const string SolicitoCrearXml = "solicitocrearxml";
            public const string SolicitoTablet = "solicitotablet";
            public const string SolicitoMaquina = "solicitomaquina";
            public const string SolicitoVersion = "solicitoversion";
            public const string SolicitoVersionCore = "solicitoversioncore";
            public const string ResetSew = "resetsew";
            public const string ReStart = "restart";
            public const string Stop = "stop";
            public const string NotificaSincro = "notificasincro";
            public const string NotificaSincroFileSever = "notificasincrofilesever";
            public const string AvisoColAlumnos = "avisocolalumnos";
            public const string AvisoColAlumnosFijo = "avisocolalumnosfijo";
            public const string EnviadosDatos = "enviadosdatos ";
            public const string CadenaKey = "cadenakey";
            public const string NombreAutoescuela = "nombreautoescuela ";
            public const string AsignaUsuario = "asignausuario ";
            public const string EnviaMaquina = "enviamaquina ";
            public const string EnviaVersion = "enviaversion ";
            public const string EnviaVersionCore = "enviaversioncore ";
        }

        public static class Separadores
        {
            public const string Espacio = " ";
        }

        public const string ForzarDescarga = "forzardescarga";
        public const string EncriptHttps = "wss://";
        public const string Server = "Server";
        public const string Alumno = "Alumno";
        public const string Error = "Error";
        public const string AutoescuelaBaja = "La autoescuela no está de alta.";
        public const string ProblemaAlRecibirDatos = "Problema al recibir datos: ";
        public const string ProblemaAlRegistrarDatos = "Problema al registrar datos: ";

        // Partes de la clave horaria del canal (ConServer.GetKey): vienen de la configuración.
        public static string UnoDos => ConfigLocal.Read("Admin", "ClaveCanalUnoDos", string.Empty);
        public static string DosUno => ConfigLocal.Read("Admin", "ClaveCanalDosUno", string.Empty);
        public static string Separador_derecha_vertical => ConfigLocal.Read("Admin", "ClaveCanalSeparadorDV", string.Empty);
        public static string Separador_izquierda_horizontal => ConfigLocal.Read("Admin", "ClaveCanalSeparadorIH", string.Empty);
    }

    /// <summary>
    /// Nombres de tablas y claves de configuración.
    /// </summary>
    public static class Tb
    {
        public const string Alumnos = "Clientes";
        public const string ConfigHoraSincronizado = "HoraSincronizado";
    }

    public static class ConVar
    {
        public const string Separador = ",";
    }

    /// <summary>
    /// Vistas que lee la caché de marcajes (Cache.Inicia), las mismas con que MenuPrincipal lee el usuario y la sección.
    /// </summary>
    public static class QuerysMarcajes
    {
        public const string SeccionesOperario = "vistaSecciones";
        public const string Usuario = "vistaUsuarios";
    }
}
