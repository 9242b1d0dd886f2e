/*
 * After each base load, the form row's Numero field is reset to 0, so the form starts from zero on
 * every load.
 */
using System.Threading.Tasks;

namespace VelneMex.Impresion
{
    [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = false)]
    public partial class FormNumero : BaseForm
    {
        public FormNumero()
        {
            InitializeComponent();
        }

        protected override async Task BaseLoaded()
        {
            await base.BaseLoaded();
            drForm["Numero"] = 0;
        }
    }
}
