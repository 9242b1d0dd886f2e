namespace VelneMex.Controles
{
    public enum ToastTipos
    {
        Warning,
        Error,
        Success,
        Info
    }
}
