using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using static VelneMex.Controles.Base;

namespace VelneMex.Controles
{
    /// <summary>
    /// Clases de una relación (Curso A o PxP). El DataContext es DetRelaciones.VMClases: Clases, PxPTipos y PxPFormadores.
    /// </summary>
    public partial class RelacionesClases : UserControl
    {
        public bool EsCursoA { get; set; }
        public bool EsPxP { get; set; }

        public RelacionesClases()
        {
            InitializeComponent();
            DataContextChanged += (s, e) =>
            {
                // Las columnas de combo no heredan el DataContext: sus listas se asignan aquí.
                if (e.NewValue is Relaciones.DetRelaciones.VMClases vm)
                {
                    ColPxPTipo.ItemsSource = vm.PxPTipos;
                    ColPxPFormador.ItemsSource = vm.PxPFormadores;
                }
            };
        }

        /// <summary>Curso A: tipo de clase y minutos. PxP: tipo (Profesor/Víctima) y formador.</summary>
        public void SetUiVisibility()
        {
            ColTipo.Visibility = EsCursoA ? Visibility.Visible : Visibility.Collapsed;
            ColTiempo.Visibility = EsCursoA ? Visibility.Visible : Visibility.Collapsed;
            ColPxPTipo.Visibility = EsPxP ? Visibility.Visible : Visibility.Collapsed;
            ColPxPFormador.Visibility = EsPxP ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Cada clase PxP lleva código, tipo y formador.</summary>
        public bool ValidaPxP(DataTable dt)
        {
            foreach (DataRow dr in dt.Rows)
            {
                if (dr.RowState == DataRowState.Deleted) continue;
                if (string.IsNullOrEmpty(dr["ReClCodigo"].ToString()))
                {
                    Base.Alertas.Toast("El código de la clase es obligatorio", ToastTipos.Warning, true, false);
                    return false;
                }
                if (string.IsNullOrEmpty(dr["ReClT"].ToString()))
                {
                    Base.Alertas.Toast("El tipo de la clase " + dr["ReClCodigo"] + " es obligatorio", ToastTipos.Warning, true, false);
                    return false;
                }
                if (dr["ReClPrfUsuId"] == DBNull.Value)
                {
                    Base.Alertas.Toast("El formador de la clase " + dr["ReClCodigo"] + " es obligatorio", ToastTipos.Warning, true, false);
                    return false;
                }
            }
            return true;
        }

        /// <summary>Cada clase del Curso A (relación de tipo ReTId) lleva código, tipo y minutos.</summary>
        public bool ValidaCursoA(DataTable dt, Guid ReTId)
        {
            foreach (DataRow dr in dt.Rows)
            {
                if (dr.RowState == DataRowState.Deleted) continue;
                if (string.IsNullOrEmpty(dr["ReClCodigo"].ToString()))
                {
                    Base.Alertas.Toast("El código de la clase es obligatorio", ToastTipos.Warning, true, false);
                    return false;
                }
                if (string.IsNullOrEmpty(dr["ReClT"].ToString()))
                {
                    Base.Alertas.Toast("El tipo de la clase " + dr["ReClCodigo"] + " es obligatorio", ToastTipos.Warning, true, false);
                    return false;
                }
                if (Fun.ToInt(dr["ReClTTiempo"]) <= 0)
                {
                    Base.Alertas.Toast("Los minutos de la clase " + dr["ReClCodigo"] + " son obligatorios", ToastTipos.Warning, true, false);
                    return false;
                }
            }
            return true;
        }
    }
}
