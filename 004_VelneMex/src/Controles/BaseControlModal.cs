/*
 * Base for controls hosted inside a BaseModal: it finds the enclosing BaseModal and offers
 * overridable button handlers. Accept and cancel set the modal's DialogResult to true or false and
 * close it, while search and new do nothing unless a subclass overrides them.
 */
using VelneMex.Controles;
using System.Windows;



namespace VelneMex.Controles 
{
    public class BaseControlModal : Base 
    {
        public BaseModal BaseModal;


        public BaseControlModal () 
        {
            this.BaseModal = (BaseModal)FindParent(typeof(BaseModal));
            this.Loaded += BaseControlModal_Loaded;
        }

        private void BaseControlModal_Loaded(object sender, RoutedEventArgs e)
        {
            // The lookup is repeated here because in the constructor the control may not yet sit
            // inside its modal.
            this.BaseModal = (BaseModal)FindParent(typeof(BaseModal));
        }

        public virtual void Buscar_Click(object sender, RoutedEventArgs e)
        {


        }
        public virtual void Nuevo_Click(object  sender, RoutedEventArgs e)
        {


        }
        public virtual void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is set only while the modal is visible, but Close runs either way.
            if (this.BaseModal.IsVisible)
                this.BaseModal.DialogResult = true;
            this.BaseModal.Close();
        }
        public virtual void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            if (this.BaseModal.IsVisible)
                this.BaseModal.DialogResult = false;
            this.BaseModal.Close();

        }


    }
}
