using System;
using System.Windows;
using System.Windows.Controls;
using TorleLio;
using VelneMex.Controles;

namespace VelneMex.DGT
{
    /// <summary>
    /// Pestaña de TabDGT sobre una operación del servicio de la DGT: su botón avisa de que la petición no está
    /// disponible y, si hay actualización de citas, otro abre la importación de las citas ya tramitadas.
    /// </summary>
    public abstract class CitaDGTBase : Controles.Base
    {
        protected CitaDGTBase(string Operacion, Func<BaseControlModal> Actualizacion)
        {
            StackPanel Panel = new StackPanel { Orientation = Orientation.Horizontal };
            Button BtnOperacion = new Button { Content = Traduce(Operacion), Margin = new Thickness(5) };
            // El programa no da campos a la petición de la operación: no se envía ni se da por hecha.
            BtnOperacion.Click += (s, e) => Alertas.Toast(Operacion + ": no disponible, el programa no tiene el contenido de la petición", ToastTipos.Warning);
            Panel.Children.Add(BtnOperacion);
            if (Actualizacion != null)
            {
                Button BtnActualizar = new Button { Content = Traduce("Actualizar citas"), Margin = new Thickness(5) };
                BtnActualizar.Click += (s, e) => new BaseModal().Abre(Traduce("Actualizar citas"), Actualizacion());
                Panel.Children.Add(BtnActualizar);
            }
            Content = Panel;
        }
    }

    public class CitaTeorico : CitaDGTBase
    {
        // ActualizacionCitas solo trata citas de teórico ('T').
        public CitaTeorico() : base("Solicitar cita de teórico", () => new ActualizacionCitas()) { }
    }

    public class CitaDestreza : CitaDGTBase
    {
        public CitaDestreza() : base("Solicitar cita de destreza", () => new ActualizacionCitasV2()) { }
    }

    public class CitaCirculacion : CitaDGTBase
    {
        public CitaCirculacion() : base("Solicitar cita de circulación", () => new ActualizacionCitasV2()) { }
    }

    public class ResultadoDGT : CitaDGTBase
    {
        public ResultadoDGT() : base("Consultar notas de los aspirantes", null) { }
    }
}
