/*
 * Builds the invoice tab with a list view and a detail view, and keeps static values that every
 * instance shares.
 */
namespace VelneMex.Facturas {
    using System;

    using Controles;

    class TabFacturas : BaseTab {
        public enum TiposFacturas {
            Factura = 0,
            Albaran = 1,
            Recibo = 2,
            Presupuesto = 3
        }

        /// <summary>
        /// These are static, so they outlive any one tab. The constructor resets these three and
        /// TipoFactura, but leaves BusquedaForzada and EsIngresos as they were.
        /// </summary>
        public static DateTime  AntFecha       = DateTime.MinValue;
        public static Guid      AntDirId       = Guid.Empty;
        public static Guid      AntFPaId       = Guid.Empty;
        public static string    BusquedaForzada = string.Empty;
        public static TiposFacturas TipoFactura;
        public static bool EsIngresos;

        //---------------------------------------------------------------------------
        public TabFacturas() {
            AntFecha = DateTime.MinValue;
            AntDirId = Guid.Empty;
            AntFPaId = Guid.Empty;
            TipoFactura = TiposFacturas.Factura;
            // The title is the enum name, so after the reset above it reads Factura.
            Titulo = TipoFactura.ToString();
            ConFoto = false;

            AddBase("Listado", typeof(BusFacturas), false);
            AddBase("Detalles", typeof(DetFacturas), false);
        }
    }
}
