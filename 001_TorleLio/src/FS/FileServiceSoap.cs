namespace TorleLio.FS {
    using System.ServiceModel;
    using System.Data;
    
    [System.ServiceModel.ServiceContractAttribute(Namespace="https://tempuri.org/", ConfigurationName="FS.FileServiceSoap")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface FileServiceSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/UpdateMd5", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool UpdateMd5(string BBDD);

        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/UpdateMd5", ReplyAction="*")]
        System.Threading.Tasks.Task<bool> UpdateMd5Async(string BBDD);
        
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/getDocumentos", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable getDocumentos(string BBDD);

        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/getDocumentos", ReplyAction="*")]
        System.Threading.Tasks.Task<System.Data.DataTable> getDocumentosAsync(string BBDD);
        
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/getDocumentosByOrigen", ReplyAction="*")]
        System.Data.DataTable getDocumentosByOrigen(string BBDD, string DocOrigen, string DocOrigenId);

        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/getDocumentosByOrigen", ReplyAction="*")]
        System.Threading.Tasks.Task<System.Data.DataTable> getDocumentosByOrigenAsync(string BBDD, string DocOrigen, string DocOrigenId);
        
        // CODEGEN: Generating message contract since the wrapper name (DownloadFileByDocIdRequest) of message DownloadFileByDocIdRequest does not match the default value (DownloadFileByDocId)
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/DownloadFileByDocId", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        DownloadFileByDocIdResponse DownloadFileByDocId(DownloadFileByDocIdRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/DownloadFileByDocId", ReplyAction="*")]
        System.Threading.Tasks.Task<DownloadFileByDocIdResponse> DownloadFileByDocIdAsync(DownloadFileByDocIdRequest request);

        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/DeleteFileByDocId", ReplyAction="*")]
        bool DeleteFileByDocId(string BBDD, string DocId);

        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/DeleteFileByDocId", ReplyAction="*")]
        System.Threading.Tasks.Task<bool> DeleteFileByDocIdAsync(string BBDD, string DocId);

        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/VisibilityFileByDocId", ReplyAction="*")]
        bool VisibilityFileByDocId(string BBDD, string DocId, string ColumnName, bool DocVis);
        
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/VisibilityFileByDocId", ReplyAction="*")]
        System.Threading.Tasks.Task<bool> VisibilityFileByDocIdAsync(string BBDD, string DocId, string ColumnName, bool DocVis);
        
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/CreateFolder", ReplyAction="*")]
        bool CreateFolder(string Directory);

        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/CreateFolder", ReplyAction="*")]
        System.Threading.Tasks.Task<bool> CreateFolderAsync(string Directory);
        
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/Backup", ReplyAction="*")]
        bool Backup(string BBDD);

        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/Backup", ReplyAction="*")]
        System.Threading.Tasks.Task<bool> BackupAsync(string BBDD);

        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/Alive", ReplyAction="*")]
        bool Alive();

        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/Alive", ReplyAction="*")]
        System.Threading.Tasks.Task<bool> AliveAsync();

        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/AhoraTicksUTC", ReplyAction="*")]
        long AhoraTicksUTC();

        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/AhoraTicksUTC", ReplyAction="*")]
        System.Threading.Tasks.Task<long> AhoraTicksUTCAsync();

        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/AhoraTicks", ReplyAction="*")]
        long AhoraTicks();

        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/AhoraTicks", ReplyAction="*")]
        System.Threading.Tasks.Task<long> AhoraTicksAsync();

        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/Ahora", ReplyAction="*")]
        System.DateTime Ahora();

        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/Ahora", ReplyAction="*")]
        System.Threading.Tasks.Task<System.DateTime> AhoraAsync();

        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/Clean", ReplyAction="*")]
        int Clean();

        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/Clean", ReplyAction="*")]
        System.Threading.Tasks.Task<int> CleanAsync();
        
        // CODEGEN: Generating message contract since the wrapper name (DownloadFileRequest) of message DownloadFileRequest does not match the default value (DownloadFile)
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/DownloadFile", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        DownloadFileResponse DownloadFile(DownloadFileRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/DownloadFile", ReplyAction="*")]
        System.Threading.Tasks.Task<DownloadFileResponse> DownloadFileAsync(DownloadFileRequest request);

        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/DownloadFileString", ReplyAction="*")]
        string DownloadFileString(string fileName);

        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/DownloadFileString", ReplyAction="*")]
        System.Threading.Tasks.Task<string> DownloadFileStringAsync(string fileName);
        
        // CODEGEN: Generating message contract since the wrapper name (UploadFileRequest) of message UploadFileRequest does not match the default value (UploadFile)
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/UploadFile", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        UploadFileResponse UploadFile(UploadFileRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/UploadFile", ReplyAction="*")]
        System.Threading.Tasks.Task<UploadFileResponse> UploadFileAsync(UploadFileRequest request);

        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/RenameFile", ReplyAction="*")]
        bool RenameFile(string fileNameOld, string fileNameNew, bool UpdateMd5);

        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/RenameFile", ReplyAction="*")]
        System.Threading.Tasks.Task<bool> RenameFileAsync(string fileNameOld, string fileNameNew, bool UpdateMd5);

        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/ExistFile", ReplyAction="*")]
        bool ExistFile(string fileName);

        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/ExistFile", ReplyAction="*")]
        System.Threading.Tasks.Task<bool> ExistFileAsync(string fileName);

        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/DeleteFile", ReplyAction="*")]
        bool DeleteFile(string fileName, bool UpdateMd5);

        [System.ServiceModel.OperationContractAttribute(Action="https://tempuri.org/DeleteFile", ReplyAction="*")]
        System.Threading.Tasks.Task<bool> DeleteFileAsync(string fileName, bool UpdateMd5);
    }
}
