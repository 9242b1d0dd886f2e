/*
 * Tab titled for relation dates, without a photo, pairing a BusRelaciones listing with a
 * DetRelaciones details view.
 */
using Controles = VelneMex.Controles;
using VelneMex.Controles;

namespace VelneMex.Relaciones
{
	class TabFechaRelaciones: Controles.BaseTab
	{
		//Constructor
		public TabFechaRelaciones()
		{
			ConFoto = false;
			Titulo = "Fechas de relaciones";

			//Añadimos Listado y Detalle
			AddBase("Listado", typeof(BusRelaciones), false);
			AddBase("Detalles", typeof(DetRelaciones));
		}
	}
}
