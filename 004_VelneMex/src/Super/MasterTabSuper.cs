/*
 * Assembles the super administrator screen as a BaseTab without a photo, holding six sub-tabs
 * added in order: Conexiones, TabAutoescuelas, TabNoticias, SuperUsuarios, BusInformes and
 * SqlRemoto. Its privilege override returns true. When the tab is unloaded while DbCore.EsSuper
 * holds, it resets the forced connection and clears DbCore.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using VelneMex.Super;
using VelneMex.TablasMaestras;

namespace VelneMex.Super
{
    class MasterTabSuper : BaseTab
    {
        /// <summary>
        /// Returns true on every call, whatever the current user.
        /// </summary>
        public override bool SinControlPrivilegios()
        {
            return true; 
        }
        public MasterTabSuper()
        {
            this.ConFoto = false;
            Titulo = "Super administrador";
          
            AddBase("Conexiones", typeof(Conexiones), false);
            AddBase("Autoescuelas", typeof(TabAutoescuelas),false);
            AddBase("Noticias", typeof(TabNoticias), false);
            AddBase("SuperUsuarios", typeof(SuperUsuarios), false);
            AddBase("Informes", typeof(BusInformes), false);
            // The "SqlLocalDb" caption opens the SqlRemoto type.
            AddBase("SqlLocalDb", typeof(SqlRemoto), false);
            Unloaded += (b, c) =>
            {//Cuando cambio la conexión, restablezco la xomexión a la del servidor
                // When EsSuper is false, unloading leaves DbCore untouched.
                if (DbCore.EsSuper)
                {
                    DbCore.ConexionForzada(string.Empty);
                    DbCore.Clear();
                }
            };
        }
    }
}
