using System;
using System.Diagnostics;

namespace TorleLio
{
    /// <summary>
    /// Destino común de las excepciones de la capa de datos: traza y registro en el servicio.
    /// </summary>
    public static class ExcepcionesDespachador
    {
        public static void Despacha(Exception e)
        {
            Trace.TraceError(e.ToString());
            Fun.RegistraError(e.TargetSite?.DeclaringType?.FullName ?? typeof(ExcepcionesDespachador).FullName,
                Fun.RemoveInvalidXmlChars(e.Message), Fun.RemoveInvalidXmlChars(e.StackTrace), null, Environment.MachineName, null);
        }

        /// <summary>Despacha la excepción de una tarea fallida; una tarea correcta no hace nada.</summary>
        public static void Despacha(System.Threading.Tasks.Task t)
        {
            if (t.IsFaulted) Despacha(t.Exception.GetBaseException());
        }
    }
}
