using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Configuration;
using ZentaRia.Net;

namespace ZentaRia.Data.DataIntegration
{
  /// <summary>
  /// Especificación de archivos
  /// </summary>
  public class FileSpec : IEquatable<FileSpec>
  {
    /// <summary>
    /// Constructor
    /// </summary>
    public FileSpec()
    {
    }
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="data"></param>
    /// <param name="fileName"></param>
    /// <param name="contentType"></param>
    public FileSpec(string data, string fileName, string contentType)
    {
      // The new id also names the local temp file, so it must be set before LocalPath is used.
      FileId = Guid.NewGuid();
      // Writes the text as UTF-8 and overwrites any existing file. The recorded length is the
      // encoded size, not the character count.
      using (StreamWriter writer = new StreamWriter(LocalPath, false, Encoding.UTF8))
      {
        writer.Write(data);
        writer.Close();
      }
      var file = new FileInfo(LocalPath);
      // With no name given, the file name falls back to the generated id.
      Filename = fileName != null ? fileName : file.Name;
      ContentType = contentType;
      ContentLenght = file.Length;
    }
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="filePath"></param>
    /// <param name="contentType"></param>
    public FileSpec(string filePath, string contentType)
    {
      if (!File.Exists(filePath))
      {
        throw new FileNotFoundException("File not found", filePath);
      }

      FileId = Guid.NewGuid();
      FileInfo file = new FileInfo(filePath);
      // Copies into the temp folder under the new id. The source file is left in place.
      file.CopyTo(LocalPath);

      Filename = file.Name;
      ContentType = contentType;
      ContentLenght = file.Length;
    }
    /// <summary>
    /// Longitud del contenido del archivo
    /// </summary>
    public long ContentLenght
    {
      get;
      set;
    }
    /// <summary>
    /// Tipo de contenido
    /// </summary>
    public string ContentType
    {
      get;
      set;
    }
    /// <summary>
    /// Identificador del archivo
    /// </summary>
    public Guid FileId
    {
      get;
      set;
    }

    /// <summary>
    /// Nombre del archivo
    /// </summary>
    public string Filename
    {
      get;
      set;
    }
    /// <summary>
    /// Prefijo del archivo
    /// </summary>
    public string Prefix
    {
      get;
      set;
    }
    FtpClient _ftp;
    FtpClient Ftp
    {
      get
      {
        if (_ftp == null)
          _ftp = FtpClient.FromAppSettings();
        return _ftp;
      }
    }
    string LocalPath
    {
      get
      {
        // The TempUploadFiles app setting must be set. The file is named by the id alone.
        return Path.Combine(ConfigurationManager.AppSettings["TempUploadFiles"], FileId.ToString());
      }
    }
    string RemotePath
    {
      get
      {
        // Spreads files over directories using the first 8 hex characters of the id, two per
        // level. For example, the id "1a2b3c4d-..." with prefix "p" gives
        // "/p/1a/2b/3c/4d/1a2b3c4d-...".
        StringBuilder sb = new StringBuilder();
        sb.AppendFormat("/{0}", Prefix);
        var id = FileId.ToString().Split('-')[0];
        for (var i = 0; i < id.Length; i += 2)
        {
          sb.AppendFormat("/{0}", id.Substring(i, 2));
        }
        sb.AppendFormat("/{0}", FileId.ToString());
        return sb.ToString();
      }
    }
    /// <summary>
    /// Copia un archivo a un destino en especifico
    /// </summary>
    /// <param name="destinationPath">Destino del archivo</param>
    /// <returns>Retorna verdadero cuando la operacion se realizo correctamente</returns>
    public bool Copy(string destinationPath)
    {
      // The file is fetched to the local temp path first unless it is already there.
      if (!Download())
        return false;
      try
      {
        File.Copy(LocalPath, destinationPath, true);
      }
      catch
      {
        // Any copy failure is reported as false instead of being thrown.
        return false;
      }
      return true;
    }
    /// <summary>
    /// Elimina un archivo cargado con esta especificación
    /// </summary>
    /// <returns>Retorna verdadero cuando la operacion se realizo correctamente</returns>
    public bool Delete()
    {
      return Ftp.FtpDelete(this.RemotePath);
    }

    bool _uploaded;
    /// <summary>
    /// Carga un archivo, definido por la especificación, al repositorio
    /// </summary>
    /// <returns>Retorna verdadero cuando la operacion se realizo correctamente</returns>
    public bool Upload()
    {
      // Uploads at most once per instance after a successful upload.
      if (_uploaded)
        return true;
      // Creates the parent directory. The 37 characters removed are "/" plus the 36-character id.
      Ftp.FtpCreateDirectory(RemotePath.Substring(0, RemotePath.Length - 37));
      _uploaded = Ftp.Upload(LocalPath, RemotePath); 
      return _uploaded;
    }
    /// <summary>
    /// Descarga el archivo a la ruta local temporal
    /// </summary>
    /// <returns>Retorna verdadero cuando la operacion se realizo correctamente</returns>
    private bool Download()
    {
      if (File.Exists(LocalPath))
        return true;

      // The lock is static, so downloads from all instances are serialized. Checking again inside
      // the lock stops a second thread from downloading the same file again.
      lock (_lock)
      {
        if (File.Exists(LocalPath))
          return true;

        return Ftp.Download(RemotePath, LocalPath);
      }
    }

    static object _lock = new object();
    /// <summary>
    /// Comparador
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    public bool Equals(FileSpec other)
    {
      if (other == null)
        return false;
      // Equality depends only on FileId.
      return FileId.Equals(other.FileId);
    }

    /// <summary>
    /// From FileId, as Equals, so that equal specs hash alike.
    /// </summary>
    public override int GetHashCode()
    {
      return FileId.GetHashCode();
    }
  }
}
