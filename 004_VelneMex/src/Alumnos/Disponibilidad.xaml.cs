/*
 * Lists the selected client's availability rows and lets the user add, edit or delete them. On
 * first load it adds three toolbar buttons. New and edit open the DisponibilidadDet modal and then
 * reload the list. Delete asks for confirmation, then removes the row using its first column.
 * CargaDatos rebuilds dsBase from DbCore.GetClienteDisponibilidad for DbCore.IdSeleccionado and
 * binds the table's view as the DataContext, and double-clicking a grid row acts as the edit
 * button.
 */
using Dal;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelneMex.Alumnos
{
    public partial class Disponibilidad : VelneMex.Controles.BaseDetalle
    {
        public Disponibilidad()
        {
            InitializeComponent();
            Tabla = "Clientes"; // Forzamos el alumno
        }

        protected async override System.Threading.Tasks.Task OnLoaded()
        {
            // Buttons are added only while PrimerLoaded is true, while the base OnLoaded below
            // runs on every load.
            if (PrimerLoaded)
            {
                this.Botonera1.AddBoton("Nuevo", MahApps.Metro.IconPacks.PackIconModernKind.Add, Nuevo_Click);
                this.Botonera1.AddBoton("Editar", MahApps.Metro.IconPacks.PackIconModernKind.Information, Edit_Click);
                this.Botonera1.AddBoton("Baja", MahApps.Metro.IconPacks.PackIconModernKind.Delete, Baja_Click);
            }
            await base.OnLoaded();
        }


        protected virtual void Nuevo_Click(object sender, RoutedEventArgs e)
        {
            // DbCore.ConstanteNuevoId is passed instead of a real row id; if the row comes back
            // with no DisCliId, the detail fills it with the selected client.
            DisponibilidadDet.Abre(DbCore.ConstanteNuevoId);
            // The list is reloaded after the modal closes whether it was accepted or cancelled,
            // since the result of Abre is not checked.
            CargaDatos();
        }


        protected virtual void Edit_Click(object sender, RoutedEventArgs e)
        {
            DataRowView dr = DataGridDisponibilidad.SelectedItem as DataRowView;
            if (dr != null)
            {
                // The DisId column is cast to Guid, so a DBNull value would throw here.
                DisponibilidadDet.Abre((Guid)dr["DisId"]);
                CargaDatos();
            }
            else
            {
                Alertas.Toast("Por favor seleccione una disponibilidad.");
            }
        }


        protected virtual async void Baja_Click(object sender, RoutedEventArgs e)
        {
            object a = DataGridDisponibilidad.SelectedItem;
            DataRowView dr = a as DataRowView;
            if (dr != null)
            {
                if (await Alertas.Pregunta("¿Está seguro de eliminar?", VelneMex.Controles.Alertas.TiposPregunta.AceptarCancelar) == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                {
                    // The key is taken from column 0 of the row view, while edit reads the DisId
                    // column by name.
                    await DbCore.delRow("Disponibilidades", (Guid)dr[0], "");
                    CargaDatos();
                }
            }
            else
            {
                Alertas.Toast("Por favor seleccione una disponibilidad.");
            }
        }


        protected async override System.Threading.Tasks.Task CargaDatos()
        {
            // A fresh DataSet on each load drops the tables from the previous load.
            dsBase = new DataSet();
            // Disponibilidades
            DataTable tabla = await DbCore.GetClienteDisponibilidad(DbCore.IdSeleccionado);
            dsBase.Tables.Add(tabla);

            this.DataContext = tabla.DefaultView;
        }

        protected async override System.Threading.Tasks.Task<bool> NuevosDatos()
        {
            return await base.NuevosDatos();
        }

        /// <summary>
        /// No combos are loaded on this list; the detail modal loads its own.
        /// </summary>
        protected async override System.Threading.Tasks.Task CargaCombos()
        {
            
        }

        /// <summary>
        /// Nothing is written here; rows are saved by the detail modal or removed by Baja_Click, so
        /// this just reports success.
        /// </summary>
        protected override bool GrabaDatos()
        {

            return true;
        }

        private void DataGridDisponibilidad_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Null sender and arguments are fine because Edit_Click uses neither.
            Edit_Click(null, null);
        }
    }
}
