namespace TorleLio.Data
{
    /// <summary>
    /// Claves con las que BaseFS firma las peticiones al servicio de ficheros. Se leen de la
    /// configuración local (grupo Config); el programa no trae ningún valor.
    /// </summary>
    public static class Config
    {
        public static string ADM1() { return ConfigLocal.Read("Config", "ADM1", string.Empty); }

        public static string ADM2() { return ConfigLocal.Read("Config", "ADM2", string.Empty); }
    }
}
