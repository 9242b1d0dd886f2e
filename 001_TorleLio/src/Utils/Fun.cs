using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using TorleLio.WS;

namespace TorleLio
{
    /// <summary>
    /// Funciones generales de la capa de datos que usa también el programa.
    /// </summary>
    public static class Fun
    {
        private static readonly CommonHelpers helpers = new CommonHelpers();

        public static string RemoveInvalidXmlChars(string Texto) => CommonHelpers.RemoveInvalidXmlChars(Texto);

        public static bool EsNumero(object Valor) => helpers.EsNumero(Valor);

        /// <summary>La fecha u hora (p. ej. de la DGT, en UTC) en la hora de España peninsular (zona "Romance Standard Time").</summary>
        public static DateTime DateTimeToRomance(this DateTime Fecha)
        {
            TimeZoneInfo zona;
            try { zona = TimeZoneInfo.FindSystemTimeZoneById("Romance Standard Time"); }
            catch (TimeZoneNotFoundException) { zona = TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid"); }
            return Fecha.Kind == DateTimeKind.Unspecified ? Fecha : TimeZoneInfo.ConvertTime(Fecha, zona);
        }

        public static double ConvertBytesToMegabytes(long Bytes) => Bytes / 1024d / 1024d;

        /// <summary>
        /// Registra el error en el servicio; con Espera aguarda a que termine. Un fallo al
        /// registrarlo solo se traza.
        /// </summary>
        public static void RegistraError(string Clase, string Mensaje, string Pila, string BBDD, string Maquina, string Version, bool Sincronizado = false, bool Espera = false)
        {
            var peticion = new RegistraErrorRequest(Clase, Mensaje, Pila, BBDD, Maquina, Version, Sincronizado, null);
            Task t = Task.Run(() => ((VelneMexSoap)BaseWS.WS).RegistraErrorAsync(peticion))
                .ContinueWith(r => Trace.TraceError(r.Exception.ToString()), TaskContinuationOptions.OnlyOnFaulted);
            if (Espera) t.Wait();
        }
    }
}
