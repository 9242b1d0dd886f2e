namespace VelneMex
{
    public partial class MainWindow
    {
        /// <summary>El traductor de Base (el tipo Traductor y Base.Traductor se importan los dos).</summary>
        private static Controles.Traductor Traductor => Controles.Base.Traductor;
    }
}
