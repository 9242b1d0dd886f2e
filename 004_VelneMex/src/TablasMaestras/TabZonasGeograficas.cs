using System.Windows;
using System.Windows.Controls;

using Galibo;
using VelneMex.Controles;


namespace VelneMex.TablasMaestras
{
}
