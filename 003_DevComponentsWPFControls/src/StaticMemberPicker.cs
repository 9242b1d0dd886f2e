using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Picks a value among the static members of a class, such as Brushes or FontWeights.
    /// </summary>
    public static class StaticMemberPicker
    {
        /// <summary>
        /// Types whose common values are the static members of another class.
        /// </summary>
        public static readonly Dictionary<Type, Type> KnownClassTypes = new Dictionary<Type, Type>
        {
            { typeof( FontWeight ), typeof( FontWeights ) },
            { typeof( FontStyle ), typeof( FontStyles ) },
            { typeof( FontStretch ), typeof( FontStretches ) },
            { typeof( Cursor ), typeof( Cursors ) }
        };
    }
}
