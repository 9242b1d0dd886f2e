/*
 * This photo receipt form lets the user shift the print position. The Altura and Lados offsets are
 * read from the local report settings on load. Four buttons move them up or down in steps of 10,
 * and the values are saved back on unload. Any value that cannot be read as a whole number resets
 * to 0.
 */
using TorleLio;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace VelneMex.Impresion
{
    [Obfuscation(Exclude = true, ApplyToMembers = false, Feature = "renaming")]
    public partial class FormTalonFoto : BaseForm
    {
        public FormTalonFoto()
        {
            InitializeComponent();

            Unloaded += FormTalonFoto_Unloaded;
        }

        protected async override Task BaseLoaded()
        {
            await base.BaseLoaded();

            // The offsets are stored as text, and the default "0" means no shift.
            drForm["Altura"] = ConfigLocal.Read(GrupoReportesCfg,
                "Altura", "0");
            drForm["Lados"] = ConfigLocal.Read(GrupoReportesCfg,
                "Lados", "0");
        }

        /// <summary>
        /// Numbers set by the buttons are saved as their text form, for example 20 becomes "20".
        /// </summary>
        private void FormTalonFoto_Unloaded(object sender, RoutedEventArgs e)
        {
            ConfigLocal.Write(GrupoReportesCfg,
                "Altura", drForm["Altura"].ToString());
            ConfigLocal.Write(GrupoReportesCfg,
                "Lados", drForm["Lados"].ToString());
        }

        /// <summary>
        /// Left lowers Lados by 10, so "30" becomes 20. Text that Convert.ToInt32 cannot parse, or
        /// a DBNull, lands in the catch and resets the value to 0.
        /// </summary>
        private void ButtonIzq_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                drForm["Lados"] = Convert.ToInt32(drForm["Lados"]) - 10;
            }
            catch
            {
                drForm["Lados"] = 0;
            }
        }

        /// <summary>
        /// Right raises Lados by 10, so 20 becomes 30. The same reset to 0 applies on a failed
        /// conversion.
        /// </summary>
        private void ButtonDrh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                drForm["Lados"] = Convert.ToInt32(drForm["Lados"]) + 10;
            }
            catch
            {
                drForm["Lados"] = 0;
            }
        }

        /// <summary>
        /// Down raises Altura by 10 and Up lowers it by 10, so moving down pushes the value higher.
        /// </summary>
        private void ButtonAbajo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                drForm["Altura"] = Convert.ToInt32(drForm["Altura"]) + 10;
            }
            catch
            {
                drForm["Altura"] = 0;
            }
        }

        private void ButtonArriba_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                drForm["Altura"] = Convert.ToInt32(drForm["Altura"]) - 10;
            }
            catch
            {
                drForm["Altura"] = 0;
            }
        }
    }
}
