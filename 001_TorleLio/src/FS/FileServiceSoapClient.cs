using System;
using System.Data;
using System.Threading.Tasks;

namespace TorleLio.FS
{
    /// <summary>
    /// Cliente WCF del servicio de ficheros, escrito como lo genera svcutil: cada operación pasa a base.Channel.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class FileServiceSoapClient : System.ServiceModel.ClientBase<FileServiceSoap>, FileServiceSoap
    {
        public FileServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress)
        {
        }

        public bool UpdateMd5(string BBDD)
        {
            return base.Channel.UpdateMd5(BBDD);
        }

        public System.Threading.Tasks.Task<bool> UpdateMd5Async(string BBDD)
        {
            return base.Channel.UpdateMd5Async(BBDD);
        }

        public System.Data.DataTable getDocumentos(string BBDD)
        {
            return base.Channel.getDocumentos(BBDD);
        }

        public System.Threading.Tasks.Task<System.Data.DataTable> getDocumentosAsync(string BBDD)
        {
            return base.Channel.getDocumentosAsync(BBDD);
        }

        public System.Data.DataTable getDocumentosByOrigen(string BBDD, string DocOrigen, string DocOrigenId)
        {
            return base.Channel.getDocumentosByOrigen(BBDD, DocOrigen, DocOrigenId);
        }

        public System.Threading.Tasks.Task<System.Data.DataTable> getDocumentosByOrigenAsync(string BBDD, string DocOrigen, string DocOrigenId)
        {
            return base.Channel.getDocumentosByOrigenAsync(BBDD, DocOrigen, DocOrigenId);
        }

        public DownloadFileByDocIdResponse DownloadFileByDocId(DownloadFileByDocIdRequest request)
        {
            return base.Channel.DownloadFileByDocId(request);
        }

        public System.Threading.Tasks.Task<DownloadFileByDocIdResponse> DownloadFileByDocIdAsync(DownloadFileByDocIdRequest request)
        {
            return base.Channel.DownloadFileByDocIdAsync(request);
        }

        public bool DeleteFileByDocId(string BBDD, string DocId)
        {
            return base.Channel.DeleteFileByDocId(BBDD, DocId);
        }

        public System.Threading.Tasks.Task<bool> DeleteFileByDocIdAsync(string BBDD, string DocId)
        {
            return base.Channel.DeleteFileByDocIdAsync(BBDD, DocId);
        }

        public bool VisibilityFileByDocId(string BBDD, string DocId, string ColumnName, bool DocVis)
        {
            return base.Channel.VisibilityFileByDocId(BBDD, DocId, ColumnName, DocVis);
        }

        public System.Threading.Tasks.Task<bool> VisibilityFileByDocIdAsync(string BBDD, string DocId, string ColumnName, bool DocVis)
        {
            return base.Channel.VisibilityFileByDocIdAsync(BBDD, DocId, ColumnName, DocVis);
        }

        public bool CreateFolder(string Directory)
        {
            return base.Channel.CreateFolder(Directory);
        }

        public System.Threading.Tasks.Task<bool> CreateFolderAsync(string Directory)
        {
            return base.Channel.CreateFolderAsync(Directory);
        }

        public bool Backup(string BBDD)
        {
            return base.Channel.Backup(BBDD);
        }

        public System.Threading.Tasks.Task<bool> BackupAsync(string BBDD)
        {
            return base.Channel.BackupAsync(BBDD);
        }

        public bool Alive()
        {
            return base.Channel.Alive();
        }

        public System.Threading.Tasks.Task<bool> AliveAsync()
        {
            return base.Channel.AliveAsync();
        }

        public long AhoraTicksUTC()
        {
            return base.Channel.AhoraTicksUTC();
        }

        public System.Threading.Tasks.Task<long> AhoraTicksUTCAsync()
        {
            return base.Channel.AhoraTicksUTCAsync();
        }

        public long AhoraTicks()
        {
            return base.Channel.AhoraTicks();
        }

        public System.Threading.Tasks.Task<long> AhoraTicksAsync()
        {
            return base.Channel.AhoraTicksAsync();
        }

        public System.DateTime Ahora()
        {
            return base.Channel.Ahora();
        }

        public System.Threading.Tasks.Task<System.DateTime> AhoraAsync()
        {
            return base.Channel.AhoraAsync();
        }

        public int Clean()
        {
            return base.Channel.Clean();
        }

        public System.Threading.Tasks.Task<int> CleanAsync()
        {
            return base.Channel.CleanAsync();
        }

        public DownloadFileResponse DownloadFile(DownloadFileRequest request)
        {
            return base.Channel.DownloadFile(request);
        }

        public System.Threading.Tasks.Task<DownloadFileResponse> DownloadFileAsync(DownloadFileRequest request)
        {
            return base.Channel.DownloadFileAsync(request);
        }

        public string DownloadFileString(string fileName)
        {
            return base.Channel.DownloadFileString(fileName);
        }

        public System.Threading.Tasks.Task<string> DownloadFileStringAsync(string fileName)
        {
            return base.Channel.DownloadFileStringAsync(fileName);
        }

        public UploadFileResponse UploadFile(UploadFileRequest request)
        {
            return base.Channel.UploadFile(request);
        }

        public System.Threading.Tasks.Task<UploadFileResponse> UploadFileAsync(UploadFileRequest request)
        {
            return base.Channel.UploadFileAsync(request);
        }

        public bool RenameFile(string fileNameOld, string fileNameNew, bool UpdateMd5)
        {
            return base.Channel.RenameFile(fileNameOld, fileNameNew, UpdateMd5);
        }

        public System.Threading.Tasks.Task<bool> RenameFileAsync(string fileNameOld, string fileNameNew, bool UpdateMd5)
        {
            return base.Channel.RenameFileAsync(fileNameOld, fileNameNew, UpdateMd5);
        }

        public bool ExistFile(string fileName)
        {
            return base.Channel.ExistFile(fileName);
        }

        public System.Threading.Tasks.Task<bool> ExistFileAsync(string fileName)
        {
            return base.Channel.ExistFileAsync(fileName);
        }

        public bool DeleteFile(string fileName, bool UpdateMd5)
        {
            return base.Channel.DeleteFile(fileName, UpdateMd5);
        }

        public System.Threading.Tasks.Task<bool> DeleteFileAsync(string fileName, bool UpdateMd5)
        {
            return base.Channel.DeleteFileAsync(fileName, UpdateMd5);
        }
    }
}
