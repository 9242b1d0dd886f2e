namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A pending value and the path, from the form's Data, of the property it goes to.
    /// </summary>
    public class ProposedPropertyValue
    {
        public ProposedPropertyValue( object value, string propertyPath )
        {
            Value = value;
            PropertyPath = propertyPath;
        }

        public object Value { get; private set; }

        public string PropertyPath { get; private set; }
    }
}
