/*
 * Provides visual and audio feedback. Parpadeo blinks a set of WPF elements by switching their
 * opacity between 1 and 0.5 on a System.Timers.Timer for a fixed number of ticks. Start, Stop and
 * the Elapsed handler share that timer under lock(this), and opacity changes are handed to
 * Controles.Base.LanzaEnOtroHilo. Sonidos either plays Kernel32 Beep tone patterns on a
 * BackgroundWorker or plays named wav files from a folder under the application data directory.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Timers;
using System.Runtime.InteropServices;
using System.Media;

namespace VelneMex.Comun
{
    class Parpadeo : IDisposable
    {
        private System.Timers.Timer mTimer;
        public UIElement[] Elementos;
        /// <summary>
        /// Remaining ticks; the Elapsed handler decrements it and stops the blink at zero.
        /// </summary>
        int Repeticiones = 9;

        public Parpadeo(params UIElement[] Elementos)
        {
            this.Elementos = Elementos;
        }

        /// <summary>
        /// The count is stored first, then Stop disposes any running timer and sets opacity to 0.5,
        /// and only then is a new timer created.
        /// </summary>
        public void Start(int Repeticiones = 9, int Intervalo = 200)
        {
            this.Repeticiones = Repeticiones;
            Stop();
            lock (this)
            {
                mTimer = new System.Timers.Timer() { Interval = Intervalo };
                mTimer.Elapsed += new ElapsedEventHandler(mTimer_Elapsed);
            }
            mTimer.Start();
        }

        /// <summary>
        /// With no timer running, this only queues opacity 0.5 for every element.
        /// </summary>
        public void Stop()
        {
            Controles.Base.LanzaEnOtroHilo(delegate
            {
                foreach (var item in Elementos)
                    item.Opacity = 0.5;
            });
            lock (this)
            {
                if (mTimer != null)
                {
                    mTimer.Dispose();
                    mTimer = null;
                }
            }

        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Returns early when Stop has already cleared the timer. Inside the lock the timer is
        /// paused while the tick is handled, so ticks cannot overlap. An even remaining count means
        /// opaque and an odd one means half-transparent. With the default 9, the ticks leave 8, 7,
        /// …, 0 and alternate 1, 0.5, … across nine steps.
        /// </summary>
        void mTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (mTimer == null)
                return;
            lock (this)
            {
                mTimer.Stop();
                Repeticiones--;
                try
                {
                    Controles.Base.LanzaEnOtroHilo(delegate
                    {
                        if (Repeticiones % 2 == 0)
                            foreach (var item in Elementos)
                                item.Opacity = 1;
                        else
                            foreach (var item in Elementos)
                                item.Opacity = 0.5;
                    });
                }
                finally
                {
                    // This sits in finally so the timer is either restarted or disposed even if
                    // queuing the opacity change throws.
                    if (Repeticiones == 0)
                        Stop();
                    else
                        mTimer.Start();
                }
            }
        }
    }
    /// <summary>
    /// Efectos de audio
    /// </summary>
    public class Sonidos
    {
        /// <summary>
        /// Kernel32 Beep takes a frequency in hertz and a duration in milliseconds.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "Beep")]
        extern static bool Beep(uint frequency, uint duration);
        static bool ApiBeep(uint frequency, uint duration)
        {
            return Beep(frequency, duration);
        }

        public static void Beep(int Repeticiones, int Velocidad)
        {
            Beep(Repeticiones, Velocidad, false, false);
        }

        /// <summary>
        /// The four arguments are packed into one "|"-separated string, such as "3|2|False|False",
        /// and parsed back in DoWork. The call returns at once while the tones play on the worker.
        /// </summary>
        public static void Beep(int Repeticiones, int Velocidad, bool Flojo, bool Invertido)
        {
            var bw = new BackgroundWorker();
            bw.DoWork += backgroundWorkerBeep_DoWork;
            bw.RunWorkerAsync(Repeticiones.ToString() + "|" + Velocidad.ToString() + "|" + Flojo.ToString() + "|" + Invertido.ToString());
        }

        /// <summary>
        /// The loop starts at 1, so it runs Repeticiones - 1 rounds. A value of 3 gives two rounds,
        /// and 1 or less plays nothing. Durations use unsigned integer division by Velocidad, so
        /// Velocidad 2 turns 300, 400 and 200 ms into 150, 200 and 100 ms. A Velocidad of 0 makes
        /// the division throw, and a negative one fails in Convert.ToUInt32.
        /// </summary>
        private static void backgroundWorkerBeep_DoWork(object sender, DoWorkEventArgs e)
        {
            var parametros = ((String)e.Argument).Split('|');
            var Repeticiones = Convert.ToInt32(parametros[0]);
            var Velocidad = Convert.ToUInt32(parametros[1]);
            var Flojo = Convert.ToBoolean(parametros[2]);
            var Invertido = Convert.ToBoolean(parametros[3]);

            for (int i = 1; i < Repeticiones; i++)
            {
                // The normal order plays 1000 Hz, then 2000 Hz, then 500 Hz. Flojo keeps only the
                // 500 Hz tone. Invertido plays 500 Hz first, followed by 3000 Hz and 500 Hz unless
                // Flojo is set.
                if (!Invertido)
                {
                    if (!Flojo)
                    {
                        ApiBeep(1000, Convert.ToUInt32(300 / Velocidad));
                        ApiBeep(2000, Convert.ToUInt32(400 / Velocidad));
                    }
                    ApiBeep(500, Convert.ToUInt32(200 / Velocidad));
                }
                else
                {
                    ApiBeep(500, Convert.ToUInt32(200 / Velocidad));
                    if (!Flojo)
                    {
                        ApiBeep(3000, Convert.ToUInt32(400 / Velocidad));
                        ApiBeep(500, Convert.ToUInt32(300 / Velocidad));
                    }
                }
                // Pause of 300 / Velocidad milliseconds between rounds.
                System.Threading.Thread.Sleep(Convert.ToInt32(300 / Velocidad));
            }
        }
        public static string DirSonidos { get { return System.IO.Path.Combine(TorleLio.dbAccess.DirAppData, "Reportes\\Sonidos"); } }
        public static void Afirmativo()
        {
            Reproduce("Afirmativo.wav");
        }
        public static void Neutral()
        {
            Reproduce("Neutral.wav");
        }
        public static void Negativo()
        {
            Reproduce("Negativo.wav");
        }

        /// <summary>
        /// null plays the neutral sound, true the affirmative one and false the negative one.
        /// </summary>
        public static void Reproduce(bool? EsAfirmativo)
        {
            if (!EsAfirmativo.HasValue)
                Neutral();
            else if (EsAfirmativo == true)
                Afirmativo();
            else
                Negativo();
        }

        /// <summary>
        /// Any failure, such as a missing file, is swallowed, so a sound problem never reaches the
        /// caller.
        /// </summary>
        public static void Reproduce(string Fichero)
        {
            try
            {
                using (SoundPlayer player = new SoundPlayer(System.IO.Path.Combine(Sonidos.DirSonidos, Fichero)))
                {
                    player.Play();
                }
            }
            catch
            {
            }

        }
    }
}
