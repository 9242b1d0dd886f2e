/*
 * Sets up the course A certificate form with today's date and the CliOtros|0 option ticked, and
 * attaches the row-change handler only after those defaults are written.
 */
using TorleLio;
using static VelneMex.Controles.Base;
using System;

using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Impresion
{
	[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = false, Feature = "renaming")]
	public partial class FormCertificadoCursoA : BaseForm
	{
		public FormCertificadoCursoA()
		{
			InitializeComponent();
		}

		public override async Task CargaInicial()
		{
			await BaseLoaded();

			drForm["Fecha"] = Ahora.Today;

			//Marca Sin recibir clase previa por defecto
			drForm["CliOtros|0"] = true;

			dtForm.RowChanged += DtForm_RowChanged;
		}
	}
}
