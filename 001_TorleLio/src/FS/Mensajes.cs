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
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=0)]
        public string fileName;

        public DownloadFileRequest()
        {
        }

        public DownloadFileRequest(string fileName)
        {
            this.fileName = fileName;
        }
    }
    
    [MessageContract(WrapperName="DownloadFileResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class DownloadFileResponse
    {
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=0)]
        public byte[] DownloadFileResult;

        public DownloadFileResponse()
        {
        }

        public DownloadFileResponse(byte[] DownloadFileResult)
        {
            this.DownloadFileResult = DownloadFileResult;
        }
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
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=0)]
        public string fileName;

        [MessageBodyMember(Namespace="https://tempuri.org/", Order=1)]
        public byte[] contents;

        [MessageBodyMember(Namespace="https://tempuri.org/", Order=2)]
        public bool UpdateMd5;

        public UploadFileRequest()
        {
        }

        public UploadFileRequest(string fileName, byte[] contents, bool UpdateMd5)
        {
            this.fileName = fileName;
            this.contents = contents;
            this.UpdateMd5 = UpdateMd5;
        }
    }
    
    [MessageContract(WrapperName="UploadFileResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class UploadFileResponse
    {
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=0)]
        public bool UploadFileResult;

        public UploadFileResponse()
        {
        }

        public UploadFileResponse(bool UploadFileResult)
        {
            this.UploadFileResult = UploadFileResult;
        }
    }
}
