using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorleLio;
using TorleLio.WS;
using VelneMex.Controles;

namespace VelneMex.DGT
{
    /// <summary>
    /// Pestaña de TabDGT sobre una operación del servicio de la DGT: un botón la lanza y, si hay
    /// actualización de citas, otro abre la importación de las citas ya tramitadas.
    /// </summary>
    public abstract class CitaDGTBase : Controles.Base
    {
        protected CitaDGTBase(string Operacion, Func<BaseControlModal> Actualizacion)
        {
            StackPanel Panel = new StackPanel { Orientation = Orientation.Horizontal };
            Button BtnOperacion = new Button { Content = Traduce(Operacion), Margin = new Thickness(5) };
            BtnOperacion.Click += async (s, e) =>
            {
                try
                {
                    await LlamaServicio();
                    Alertas.Toast(Operacion + ": hecho", ToastTipos.Success);
                }
                catch (Exception ex)
                {
                    Alertas.Toast(ex);
                }
            };
            Panel.Children.Add(BtnOperacion);
            if (Actualizacion != null)
            {
                Button BtnActualizar = new Button { Content = Traduce("Actualizar citas"), Margin = new Thickness(5) };
                BtnActualizar.Click += (s, e) => new BaseModal().Abre(Traduce("Actualizar citas"), Actualizacion());
                Panel.Children.Add(BtnActualizar);
            }
            Content = Panel;
        }

        protected abstract Task LlamaServicio();
    }

    public class CitaTeorico : CitaDGTBase
    {
        // ActualizacionCitas solo trata citas de teórico ('T').
        public CitaTeorico() : base("Solicitar cita de teórico", () => new ActualizacionCitas()) { }
        protected override Task LlamaServicio() => BaseWS.WS.SolicitudCitaTeoricoAsync(new SolicitudCitaTeoricoRequest());
    }

    public class CitaDestreza : CitaDGTBase
    {
        public CitaDestreza() : base("Solicitar cita de destreza", () => new ActualizacionCitasV2()) { }
        protected override Task LlamaServicio() => BaseWS.WS.SolicitudCitaDestrezaAsync(new SolicitudCitaDestrezaRequest());
    }

    public class CitaCirculacion : CitaDGTBase
    {
        public CitaCirculacion() : base("Solicitar cita de circulación", () => new ActualizacionCitasV2()) { }
        protected override Task LlamaServicio() => BaseWS.WS.SolicitudCitaCirculacionAsync(new SolicitudCitaCirculacionRequest());
    }

    public class ResultadoDGT : CitaDGTBase
    {
        public ResultadoDGT() : base("Consultar notas de los aspirantes", null) { }
        protected override Task LlamaServicio() => BaseWS.WS.ConsultarNotasAspirantesAsync(new ConsultarNotasAspirantesRequest());
    }
}
