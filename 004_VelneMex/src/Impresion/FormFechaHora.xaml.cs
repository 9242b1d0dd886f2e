/*
 * Two base print forms, each filling the shared data row with defaults once the base load
 * finishes. One holds today's date and the current time. The other holds today's date only.
 */
using TorleLio;
using System;
using System.Windows.Controls;
using System.Reflection;
using System.Threading.Tasks;

namespace VelneMex.Impresion
{
    [Obfuscation(Exclude = true, ApplyToMembers = false, Feature = "renaming")]
    public partial class FormFechaHora : BaseForm
    {
        public FormFechaHora()
        {
            InitializeComponent();
        }

        protected async override Task BaseLoaded()
        {
            await base.BaseLoaded();

            drForm["Fecha"] = Ahora.Today;
            // The time is stored as 24-hour text, for example "14:05" at five past two in the
            // afternoon.
            drForm["Hora"] = Ahora.Now.ToString("HH:mm");
        }
    }

    [Obfuscation(Exclude = true, ApplyToMembers = false, Feature = "renaming")]
    public partial class FormFecha : BaseForm
    {
        public FormFecha()
        {
            InitializeComponent();
        }

        protected async override Task BaseLoaded()
        {
            await base.BaseLoaded();

            drForm["Fecha"] = Ahora.Today;
        }
    }
}
