using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace TorleLio
{
    /// <summary>
    /// Fecha y hora de la aplicación: la del equipo corregida con la diferencia respecto a la hora
    /// de red guardada en la última sesión (GrabaDiferencia).
    /// </summary>
    public static class Ahora
    {
        private static readonly Lazy<TimeSpan> diferencia = new Lazy<TimeSpan>(() =>
        {
            // Sin clave de sumas de control configurada no hay diferencia verificable: hora del equipo.
            try { return TimeSpan.FromTicks(ConfigLocal.Read("Ahora", "Diferencia", 0L, ConCheckSum.Si)); }
            catch (InvalidOperationException) { return TimeSpan.Zero; }
        });

        public static DateTime Now => DateTime.Now + diferencia.Value;

        public static DateTime Today => Now.Date;

        public static DateTime FechaHoraActual => Now;

        /// <summary>Primer día del trimestre de la fecha.</summary>
        public static DateTime GetQuarterStartingDate(DateTime Fecha)
        {
            return new DateTime(Fecha.Year, (Fecha.Month - 1) / 3 * 3 + 1, 1);
        }

        /// <summary>Hora UTC del servidor (AdminUrlGetDateTimeUTC, segundos desde 1970 en DateTimeUTC).</summary>
        public static DateTime GetNetworkTimeUTC()
        {
            using (var http = new HttpClient())
            {
                var r = http.GetAsync(ConfigLocal.AdminUrlGetDateTimeUTC).GetAwaiter().GetResult();
                r.EnsureSuccessStatusCode();
                long segundos = (long)JObject.Parse(r.Content.ReadAsStringAsync().GetAwaiter().GetResult())["DateTimeUTC"];
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(segundos);
            }
        }

        /// <summary>Guarda la diferencia entre la hora de red y la del equipo para la próxima sesión.</summary>
        public static void GrabaDiferencia()
        {
            ConfigLocal.Write("Ahora", "Diferencia", (GetNetworkTimeUTC() - DateTime.UtcNow).Ticks, ConCheckSum.Si);
        }
    }
}
