using System;
using System.IO;

namespace VelneMex.Documentos
{
    /// <summary>
    /// Fichero de la lista de documentos, con su fila del servidor de ficheros (DocId, vacío si no la tiene) y si
    /// es visible para el alumno y el profesor; las marcas solo se pueden cambiar con el servidor disponible.
    /// </summary>
    public class FileToImageIconConverter
    {
        public Guid DocId { get; }
        public string FilePath { get; }
        public string FileName => Path.GetFileName(FilePath);
        public DateTime Fecha { get; }
        public long Tamano { get; }
        public bool DocAlumno { get; set; }
        public bool DocProfesor { get; set; }
        public bool DocAlumnoEditable { get; }
        public bool DocProfesorEditable { get; }

        public FileToImageIconConverter(Guid DocId, string FilePath, DateTime Fecha, long Tamano, bool DocAlumno, bool DocProfesor, bool DocAlumnoEditable, bool DocProfesorEditable)
        {
            this.DocId = DocId;
            this.FilePath = FilePath;
            this.Fecha = Fecha;
            this.Tamano = Tamano;
            this.DocAlumno = DocAlumno;
            this.DocProfesor = DocProfesor;
            this.DocAlumnoEditable = DocAlumnoEditable;
            this.DocProfesorEditable = DocProfesorEditable;
        }
    }
}
