/*
 * Two single-instance modes: NotInited, the default zero value, and ForEveryUser.
 */
using TorleLio;
using System.Windows;
using System.Windows.Interop;
using VelneMex.Controles;
using VelneMex.Comun;
using static TorleLio.Logger;



namespace WpfSingleInstanceByEventWaitHandle
{
    public enum SingleInstanceModes
    { 
        NotInited,
        ForEveryUser
    }

}
