/*
 * Opens a tab that hosts a single ChatComun in its grid, shares the tab's button bar with it, and
 * marks itself as the active content.
 */
using System;
using System.Windows;
using VelneMex.Controles;
using System.Windows.Controls;
using VelneMex.Chat;
using static VelneMex.Controles.Base;
using VelneMex.Principal;
using ControlzEx.Theming;

namespace VelneMex.Chat
{
    class TabChat :BaseTab
    {
        /// <summary>
        /// Static flag that is true while a chat tab is alive and cleared when it unloads.
        /// </summary>
        public static bool Abierto;
        public TabChat()
        {            
            Abierto = true;
            Unloaded += (a, b) => 
            {
                DbCore.IdSeleccionado = TempIdSeleccionado;
                Abierto = false;
            };
            ConFoto = false;
            AutoSalida = TorleLio.ConfigLocal.Read("AutoSalidaChat", 10, TorleLio.ConCheckSum.No);
            TabControl1.Visibility = Visibility.Collapsed;
            Titulo = "Chat";
            ChatComun Chat1 = new ChatComun();
            GridMain.Children.Add(Chat1);
            Chat1.SetValue(Grid.RowProperty, 1);
            Chat1.SetValue(Grid.ColumnSpanProperty, 2);
            Chat1.Botonera = Botonera1;
            mBaseActual = Chat1;
        }
        /// <summary>
        /// Runs before the constructor body, so the selected id from before the tab opened is
        /// restored on unload.
        /// </summary>
        Guid TempIdSeleccionado = DbCore.IdSeleccionado;
    }
}
