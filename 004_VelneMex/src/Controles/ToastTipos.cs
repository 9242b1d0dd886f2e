/*
 * Toast kinds; Advertencia is an alias with the same value as Warning.
 */
namespace VelneMex.Controles
{
    public enum ToastTipos
    {
        Warning,
        Advertencia = Warning,
        Error,
        Success,
        Info
    }
}
