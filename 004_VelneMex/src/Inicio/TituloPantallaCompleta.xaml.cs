/*
 * Shows the given title and, one second after construction, makes the progress element visible
 * through a one-shot timer.
 */
using System.Windows;

namespace VelneMex.Inicio {
public partial class TituloPantallaCompleta : Controles.Base {

public TituloPantallaCompleta(string Titulo = "") {
InitializeComponent();
LabelTitulo.Content = Titulo;
// Mostrar progreso despues de 1000 Ms
System.Timers.Timer Tiempo = new System.Timers.Timer { Interval = 1000 };
Tiempo.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) => {
// Elapsed runs on a pool thread, so the visibility change goes through the UI dispatcher.
Application.Current?.Dispatcher.Invoke(() => {
if (Progreso != null) { Progreso.Visibility = Visibility.Visible; }
});
};
// The timer fires only once.
Tiempo.AutoReset = false;
Tiempo.Start();
}
}
}
