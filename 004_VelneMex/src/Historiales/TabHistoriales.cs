/*
 * Sets up the tab containers for the history screens. Each one is a BaseTab that is titled
 * "Historiales", has ConFoto turned off, and registers one or more history views by caption and
 * type through AddBase. The smaller tabs hold one or two views. TabHistoriales gathers all of them
 * and calls Ordena once they are added. The vales view is registered only when DbCore.IsSinVales
 * is false.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using MahApps.Metro.IconPacks;
using System;


namespace VelneMex.Historiales {
    class TabHisControlHorario : BaseTab {
        public TabHisControlHorario() {
            ConFoto = false;
            Titulo = "Historiales";
            AddBase("Control Horario", typeof(HisControlHorario), false);
        }
    }

    class TabHisMovimientos : BaseTab {
        public TabHisMovimientos() {
            ConFoto = false;
            Titulo = "Historiales";
            AddBase("Movimientos", typeof(HisMovimientos), false);
        }
    }

    class TabHisDiarioRelaciones : BaseTab {
        public TabHisDiarioRelaciones() {
            ConFoto = false;
            Titulo = "Historiales";
            AddBase("Relaciones", typeof(HisRelaciones), false);
        }
    }

    class TabHisLogin : BaseTab {
        public TabHisLogin() {
            ConFoto = false;
            Titulo = "Historiales";
            AddBase("Conexiones", typeof(HisLogin), false);
        }
    }

    class TabHisDiarioClases : BaseTab {
        public TabHisDiarioClases() {
            ConFoto = false;
            Titulo = "Historiales";
            AddBase("Diario de clases", typeof(HisDiario), false);
            // When DbCore.IsSinVales is true this tab holds just the diary view. HisDiario's
            // static start values are not reset here, so that view opens with whatever they
            // currently hold.
            if (!DbCore.IsSinVales) AddBase("Vales de clases", typeof(HisVales), false);
        }
    }

    class TabClienteConsultado : BaseTab {
        public TabClienteConsultado() {
            // These HisDiario statics are class-wide, so this reset to today and Guid.Empty also
            // applies to any later HisDiario view, even though this tab registers none itself.
            HisDiario.FechaInicial = Ahora.Today;
            HisDiario.PrfUsuIdInicial = Guid.Empty;
            ConFoto = false;
            ConBusqueda = false;
            Titulo = "Historiales";
            AddBase("Alumnos consultados", typeof(HisClienteConsultado), false);
        }
    }

    class TabHistoriales : BaseTab {
        public TabHistoriales() {
            HisDiario.FechaInicial = Ahora.Today;
            HisDiario.PrfUsuIdInicial = Guid.Empty;
            ConFoto = false;
            ConBusqueda = false;
            Titulo = "Historiales";
            AddBase("Diario de clases", typeof(HisDiario), false);
            AddBase("Relaciones", typeof(HisRelaciones), false);
            AddBase("Movimientos", typeof(HisMovimientos), false);
            if (!DbCore.IsSinVales) AddBase("Vales de clases", typeof(HisVales), false);
            AddBase("Alumnos consultados", typeof(HisClienteConsultado), false);
            AddBase("Petición privilegios", typeof(HisPeticionPrivilegios), false);
            AddBase("Presupues. impresos", typeof(HisPresupuestoImpresos), false);
            AddBase("Conexiones", typeof(HisLogin), false);
            AddBase("Chat", typeof(HisChat), false);
            AddBase("SMS", typeof(HisSms), false);
            AddBase("Control Horario", typeof(HisControlHorario), false);
            // Called after the last AddBase, including the optional vales entry, so it works on
            // the complete set of registered views.
            Ordena();
        }
    }
}
