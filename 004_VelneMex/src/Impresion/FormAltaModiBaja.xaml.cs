/*
 * Two small print forms. The first marks its shared data row as a modification, then subscribes to
 * row changes. The second is a date form that sets a translated hint on its date box after the
 * base date setup.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Impresion
{
    [Obfuscation(Exclude = true, ApplyToMembers = false, Feature = "renaming")]
    public partial class FormAltaModiBaja : BaseForm
    {
        public FormAltaModiBaja()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Overridden with an empty body, so this form loads no data of its own.
        /// </summary>
        public override async Task CargaDatos()
        {
            // No haces nada
        }

        public async override Task CargaInicial()
        {
            await BaseLoaded();

            drForm["Modificacion"] = true;

            // Subscribed only after Modificacion is set, so that first assignment does not raise
            // the handler.
            dtForm.RowChanged += DtForm_RowChanged;
        }
    }

    [Obfuscation(Exclude = true, ApplyToMembers = false, Feature = "renaming")]
    public partial class FormFechaApto : FormFecha
    {
        protected async override Task BaseLoaded()
        {
            await base.BaseLoaded();

            Fecha.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, Traduce("Fecha de apto"));
        }
    }
}
