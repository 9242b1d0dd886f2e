using System;
using VelneMex.Controles;

namespace VelneMex.Log
{
    /// <summary>Registro de errores de la aplicación (tabla de errores, vía Fun.RegistraError).</summary>
    public class ErrorLog
    {
        public static ErrorLog Current { get; } = new ErrorLog();

        public void AddErrorLog(Exception ex)
        {
            TorleLio.Fun.RegistraError(ex.TargetSite?.DeclaringType?.FullName ?? string.Empty, TorleLio.Fun.RemoveInvalidXmlChars(ex.Message), TorleLio.Fun.RemoveInvalidXmlChars(ex.StackTrace ?? string.Empty),
                Base.DbCore.BBDD, Base.DbCore.Maquina, Base.DbCore.AppVersion?.ToString());
        }
    }
}
