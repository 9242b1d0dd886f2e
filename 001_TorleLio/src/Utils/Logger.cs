namespace TorleLio
{
    /// <summary>Registro de la aplicación; SingleInstanceModes.cs lo importa con using static y no usa ningún miembro.</summary>
    public static class Logger
    {
    }
}
