namespace TorleLio.Data
{
    /// <summary>
    /// Claves con las que BaseWS firma las peticiones al servicio web principal. Se leen de la
    /// configuración local (grupo ConfigWs); el programa no trae ningún valor.
    /// </summary>
    public static class ConfigWs
    {
        public static string ADM1() { return ConfigLocal.Read("ConfigWs", "ADM1", string.Empty); }

        public static string ADM2() { return ConfigLocal.Read("ConfigWs", "ADM2", string.Empty); }
    }
}
