/*
 * Lets any WPF element carry a DiarioCita as an attached property, which is read and written
 * through the static Get and Set pair.
 */
using System.Windows;

namespace VelneMex.Diario
{
    public class AppointmentHelper
    {
        /// <summary>
        /// It is registered without metadata, so an element that never had it set returns null.
        /// </summary>
        public static readonly DependencyProperty DiarioCitaProperty = DependencyProperty.RegisterAttached("DiarioCita", typeof(VelneMex.Diario.DiarioCita), typeof(AppointmentHelper));
        public static VelneMex.Diario.DiarioCita GetDiarioCita(DependencyObject obj)
        {
            return (VelneMex.Diario.DiarioCita)obj.GetValue(DiarioCitaProperty);
        }

        public static void SetDiarioCita(DependencyObject obj, VelneMex.Diario.DiarioCita value)
        {
            obj.SetValue(DiarioCitaProperty, value);
        }
    }
}
