/*
 * The top-level income tab. It sets TabFacturas.EsIngresos to true and adds the Clientes, Recibos
 * and Facturas subtabs, plus monthly billing when the user holds the Fra_Automatica privilege. The
 * second tab is selected through Base.LanzaEnOtroHilo.
 */
using TorleLio;
using VelneMex.Controles;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace VelneMex.Facturas
{
    internal class MasterTabIngresos : BaseMasterTab
    {
        private class Item
        {
            public string Nombre;

            public Type Tipo;

            public Item(string Nombre, Type Tipo)
            {
                this.Nombre = Nombre;
                this.Tipo = Tipo;
            }
        }

        /// <summary>
        /// Static, so one value is shared by every instance, and nothing here clears it.
        /// </summary>
        public static bool NotificaAlCerrar;

        public MasterTabIngresos()
        {
            base.Titulo = "Ingresos";
            base.Titulo = Traduce(base.Titulo);
            base.ComboMaster.Visibility = Visibility.Collapsed;
            CargaMenu();
        }

        public override void Dispose()
        {
            // When the flag is set, changes to FraCab and FraLin are announced before the base
            // cleanup.
            if (MasterTabIngresos.NotificaAlCerrar)
            {
                NotificarDatosGuardados(1, new List<string>
                {
                    "FraCab",
                    "FraLin"
                }, true);
            }
            base.Dispose();
        }

        public void CargaMenu()
        {
            base.ConVacio = false;
            Clear();
            TabFacturas.EsIngresos = true;
            AddBase("Clientes", typeof(TabClienteIngresos));
            // Recibos reuses TabAlbaranes, which becomes the Recibo variant while EsIngresos is
            // true.
            AddBase("Recibos", typeof(TabAlbaranes));
            AddBase("Facturas", typeof(TabFacturas));
            if (GetPrivilegio("Fra_Automatica", TiposPrivilegio.CompletoSinAdmin))
            {
                AddBase("Facturación mensual", typeof(TabFacMensual));
            }
            Base.LanzaEnOtroHilo(delegate
            {
                base.TabControl1.SelectedIndex = 1;
            });
        }
    }
}
