using System.Collections.ObjectModel;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The values a data form is about to write into its Data, handed to the form's validation rules.
    /// </summary>
    public class ProposedValueCollection : Collection<ProposedPropertyValue>
    {
        public ProposedValueCollection( object data )
        {
            Data = data;
        }

        public object Data { get; private set; }
    }
}
