using System;
using System.Threading;

namespace VelneMex
{
    /// <summary>
    /// Lanza el evento una sola vez cuando se han completado las cargas esperadas (cada carga llama a Inc).
    /// </summary>
    public class Invocador
    {
        private readonly int Cargas;
        private readonly EventHandler Evento;
        private int Completadas;

        public Invocador(int Cargas, EventHandler Evento)
        {
            this.Cargas = Cargas;
            this.Evento = Evento;
        }

        public void Inc()
        {
            if (Interlocked.Increment(ref Completadas) == Cargas) Evento?.Invoke(this, EventArgs.Empty);
        }
    }
}
