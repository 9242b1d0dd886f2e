/*
 * This exam date-and-time form lets the base form fill today's date and the current time. It then
 * sets translated watermark hints on the date box and the time box.
 */
using TorleLio;
using VelneMex.Controles;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace VelneMex.Impresion
{
    [Obfuscation(Exclude = true, ApplyToMembers = false, Feature = "renaming")]
    public partial class FormFechaExamen : FormFechaHora
    {
        protected async override Task BaseLoaded()
        {
            await base.BaseLoaded();

            Fecha.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty,
                Traduce("Fecha del examen"));
            Hora.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty,
                Traduce("Hora del examen"));
        }
    }
}
