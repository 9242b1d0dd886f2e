/*
 * Builds the master-tables screen, made of a combo of categories taken from ReferentesMasterTab
 * and a list of maintenance tabs filtered by the chosen category. The constructor synchronizes the
 * database through DbCore.ConServer and fills the combo. It then selects index 0, which fires
 * ComboMaster_SelectionChanged; that handler turns the combo text back into the enum value and
 * calls CargaMenu. CargaMenu clears the current entries, sorts a fixed catalogue of Item records
 * by name and adds each one whose flag matches the category. DbCore.CacheEnable is turned off
 * while the screen is open. On Unloaded it is turned back on, the main menu is reloaded and the
 * database is synchronized again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

using System.Data;
using System.Windows;
using System.Windows.Controls;

using VelneMex.Controles;

namespace VelneMex.TablasMaestras
{
    class MasterTabTablasMaestras : BaseMasterTab
    {
        /// <summary>
        /// Each member is one combo entry, shown with underscores replaced by spaces. Gestión_PYME
        /// is matched against the Item.Facturacion flag, and the other members are matched against
        /// the flag of the same name.
        /// </summary>
        public enum ReferentesMasterTab
        {
            Generales,
            Alumnos,
            Relaciones,
            Clases,
            Gestión_PYME
        }

        /// <summary>
        /// The Unloaded handler is registered here and undoes the cache switch made at the end of
        /// the constructor, so leaving the screen always restores caching.
        /// </summary>
        public MasterTabTablasMaestras(ReferentesMasterTab ReferenteMasterTab)
        {
            // Comprobamos si no está sincronizada la bd, (scrips o bd local vacía)
            VelneMex.Controles.Base.DbCore.ConServer.Sincronizar();

            // Carga de combo de categorías
            foreach (ReferentesMasterTab T in Enum.GetValues(typeof(ReferentesMasterTab)))
            {
                // Gestión_PYME is displayed as "Gestión PYME". ComboMaster_SelectionChanged
                // reverses this replacement, so enum names must never contain a space of their
                // own.
                ComboMaster.Items.Add(T.ToString().Replace("_", " "));
            }

            // Al salir renovamos menu y activamos cache
            this.Unloaded += (object sender, RoutedEventArgs e) => { VelneMex.Controles.Base.DbCore.CacheEnable = true; VelneMex.Principal.MenuPrincipal.Current.CargaPrincipal(); VelneMex.Controles.Base.DbCore.ConServer.Sincronizar(); };

            //Titulo
            this.Titulo = "Tablas maestras";
            // Titulo is assigned first and then replaced by its translation through Traduce.
            this.Titulo = this.Traduce(this.Titulo);

            // The handler must be attached before SelectedIndex is set. Otherwise selecting index
            // 0 would not fire it, and no menu would be loaded at start.
            ComboMaster.SelectionChanged += ComboMaster_SelectionChanged;
            ComboMaster.SelectedIndex = 0;

            // Desactivamos la cache
            VelneMex.Controles.Base.DbCore.CacheEnable = false;
        }

        private void ComboMaster_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This is a text round trip. For example, "Gestión PYME" becomes "Gestión_PYME", and
            // Enum.Parse maps that to ReferentesMasterTab.Gestión_PYME. A combo entry that is not
            // an enum name would make Enum.Parse throw.
            ReferentesMasterTab ReferenteMasterTab = (ReferentesMasterTab)Enum.Parse(typeof(ReferentesMasterTab), this.ComboMaster.SelectedItem.ToString().Replace(" ", "_"));

            CargaMenu(ReferenteMasterTab);
        }


        /// <summary>
        /// Rebuilds the entry list for one category. Each Item passes through the else-if chain,
        /// and only the branch for the requested category can match, so an item is added at most
        /// once even when several of its flags are true. For example, "Conceptos" has Alumnos,
        /// Relaciones, Clases and Facturacion set, so it appears in four categories but not in
        /// Generales. After the entries are added, a lambda that sets TabControl1.SelectedIndex to
        /// 1 is passed to Base.LanzaEnOtroHilo.
        /// </summary>
        public void CargaMenu(ReferentesMasterTab ReferenteMasterTab)
        {
            #region Menus generales
            // The list is cleared first so that switching category replaces the previous entries
            // instead of adding to them.
            this.Clear();

            // Ordenar por Nombre los items
            foreach (Item o in (new List<Item> { new Item("Permisos", typeof(TabPermisos), Generales: false, Alumnos: true, Relaciones: true, Clases: true, Facturacion: false)
                        ,new Item("Series de facturación", typeof(TabSeriesFra), Facturacion: true)
                        ,new Item("Formas de pago", typeof(TabFormasPago), Generales: false, Alumnos: true, Relaciones: false, Clases: false, Facturacion: true)
                        ,new Item("Tipo de alumnos", typeof(TabClienteTipos), Alumnos: true)
                        ,new Item("Numeraciones", typeof(TabNumeraciones), Alumnos: true)
                        ,new Item("Grupo de alumnos", typeof(TabGrupoClientes), Alumnos: true)
                        ,new Item("Preguntas a alumnos", typeof(TabPreguntas), Alumnos: true)
                        ,new Item("Secciones", typeof(TabSecciones), Generales: true, Facturacion: true)
                        ,new Item("Secciones (Grupos)", typeof(TabSeccionAgrupaciones), Generales: true)
                        ,new Item("Tarifas", typeof(TabTarifas), Generales: false, Alumnos: true, Relaciones: true, Clases: true)
                        ,new Item("Conceptos", typeof(TabConceptos), Generales: false, Alumnos: true, Relaciones: true, Clases: true, Facturacion: true)
                        ,new Item("Zonas geograficas", typeof(TabZonas), Generales: false, Alumnos: false, Relaciones: false, Clases: true)
                        ,new Item("Zonas Ejercicios", typeof(TabZonasEjercicios), false, true, false, true)
                        ,new Item("Vehículos", typeof(TabVehiculos), Generales: false, Alumnos: false, Relaciones: true, Clases: true)
                        ,new Item("Jefaturas", typeof(TabJefaturas), false, false, true)
                        ,new Item("Tipos de relación", typeof(TabRelacionTipos), Generales: false, Alumnos: false, Relaciones: true)
                        ,new Item("Profesores", typeof(TabProfesores), Generales: false, Alumnos: false, Relaciones: true, Clases: true)
                        ,new Item("Usuarios/Profesores", typeof(TabUsuarios), Generales: true)
                        ,new Item("Usuarios (Perfiles)", typeof(TabUsuarioPerfiles), Generales: true)
                        ,new Item("Días festivos", typeof(TabFiestas), Generales: true)
                        ,new Item("Instalación", typeof(TabAutoescuelas), Generales: true)
                        ,new Item("Tipo de vias", typeof(TabTipoVias), Generales: true, Alumnos: true)
                        ,new Item("TuAutoescuela.Net", typeof(TabTuAutoescuela), Alumnos: true)

                    }
                .OrderBy(o => o.Nombre)
                ).ToList())
            {
                // General
                if (ReferenteMasterTab == ReferentesMasterTab.Generales && o.Generales)
                {
                    // Entries are added in the alphabetical order produced by OrderBy over Nombre,
                    // not in the order they are written in the list.
                    AddBase(o.Nombre, o.Tipo);
                }
                else if (ReferenteMasterTab == ReferentesMasterTab.Alumnos && o.Alumnos)
                {
                    AddBase(o.Nombre, o.Tipo);
                }
                else if (ReferenteMasterTab == ReferentesMasterTab.Relaciones && o.Relaciones)
                {
                    AddBase(o.Nombre, o.Tipo);
                }
                else if (ReferenteMasterTab == ReferentesMasterTab.Clases && o.Clases)
                {
                    AddBase(o.Nombre, o.Tipo);
                }
                else if (ReferenteMasterTab == ReferentesMasterTab.Gestión_PYME && o.Facturacion)
                {
                    AddBase(o.Nombre, o.Tipo);
                }
            }
            #endregion

            // Otros
            VelneMex.Controles.Base.LanzaEnOtroHilo((object sender, EventArgs e) => { TabControl1.SelectedIndex = 1; });
        }

        /// <summary>
        /// Catalogue record holding a display name, the tab type passed to AddBase, and one
        /// visibility flag per category.
        /// </summary>
        class Item
        {
            public string Nombre;
            public Type Tipo;

            public bool Generales;
            public bool Alumnos;
            public bool Relaciones;
            public bool Clases;
            public bool Facturacion;

            /// <summary>
            /// Every flag defaults to false, so an item appears only in the categories set
            /// explicitly. The positional form (false, true, false, true) of "Zonas Ejercicios"
            /// maps to Generales, Alumnos, Relaciones and Clases, which places it under Alumnos and
            /// Clases.
            /// </summary>
            public Item(string Nombre, Type Tipo, bool Generales = false, bool Alumnos = false, bool Relaciones = false, bool Clases = false, bool Facturacion = false)
            {
                this.Nombre = Nombre;
                this.Tipo = Tipo;
                this.Generales = Generales;
                this.Alumnos = Alumnos;
                this.Relaciones = Relaciones;
                this.Clases = Clases;
                this.Facturacion = Facturacion;
            }
        }
    }
}
