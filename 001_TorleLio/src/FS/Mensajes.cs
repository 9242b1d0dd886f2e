namespace TorleLio.FS
{
    using System.ServiceModel;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;

    [MessageContract(WrapperName="DownloadFileRequest", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class DownloadFileRequest
    {
    }
    
    [MessageContract(WrapperName="DownloadFileResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class DownloadFileResponse
    {
    }
    
    [MessageContract(WrapperName="DownloadFileByDocIdRequest", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class DownloadFileByDocIdRequest
    {
    }
    
    [MessageContract(WrapperName="DownloadFileByDocIdResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class DownloadFileByDocIdResponse
    {
    }
    
    [MessageContract(WrapperName="UploadFileRequest", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class UploadFileRequest
    {
    }
    
    [MessageContract(WrapperName="UploadFileResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class UploadFileResponse
    {
    }
}
