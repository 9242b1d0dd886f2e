using System.ComponentModel;
using TorleLio;

namespace VelneMex
{
    /// <summary>
    /// Datos del pie de la ventana principal: el último guardado o cancelación de datos.
    /// </summary>
    public class ViewModelPie : INotifyPropertyChanged
    {
        private string _Guardado = string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Guardado
        {
            get => _Guardado;
            private set
            {
                _Guardado = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Guardado)));
            }
        }

        public void NotificarDatosGuardados(int nReg)
        {
            Guardado = Controles.Base.Traductor.Traduce("Datos guardados") + " (" + nReg + ") " + Ahora.Now.ToShortTimeString();
        }

        public void NotificarDatosCancelados()
        {
            Guardado = Controles.Base.Traductor.Traduce("Cambios cancelados") + " " + Ahora.Now.ToShortTimeString();
        }
    }
}
