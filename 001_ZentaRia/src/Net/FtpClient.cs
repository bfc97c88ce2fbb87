/*
 * Works with one FTP host, account and current directory through FtpWebRequest. Each transfer,
 * listing or file operation builds a URL from Host plus a path: a name without '/' is taken
 * relative to CurrentDirectory, and any other path is made absolute. Each then issues one request
 * with KeepAlive off. Downloads, and uploads from files, retry up to Retries extra times with
 * growing pauses and resume by appending from the bytes already present. Transfers raise
 * FtpProgress for each buffer moved. Settings come from constructors and properties, or are parsed
 * from a "key=value;..." string that may be read from app settings.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Configuration;
using System.Linq;

namespace ZentaRia.Net
{
    /// <summary>
    /// Class for FTP Class
    /// </summary>
    public class FtpClient
    {
        #region Properties and Events
        /// <summary>
        /// Immutable snapshot passed with each progress event. FileProgress counts the bytes of the
        /// file now present, including those kept from an earlier attempt, while the transferred
        /// count covers only this call and feeds Speed.
        /// </summary>
        public class FtpProgressEventAgrs : EventArgs
        {
            public enum ProgressStatus { Starting, Uploading, Downloading, Finished, ErrorRetry };
            private DateTime _beginDate;
            private long _fileLength;
            private long _fileProgress;
            private long _dataTransfered;
            private string _filename;
            private ProgressStatus _status;
            internal FtpProgressEventAgrs(string filename, long fileLength, long fileProgress, ProgressStatus status, DateTime beginDate, long dataTransfered)
            {
                _filename = filename;
                _fileLength = fileLength;
                _fileProgress = fileProgress;
                _status = status;
                _beginDate = beginDate;
                _dataTransfered = dataTransfered;
            }

            public long FileLength { get { return _fileLength; } }
            public string Filename { get { return _filename; } }
            public long FileProgress { get { return _fileProgress; } }
            /// <summary>
            /// E.g. 512 of 2048 bytes gives 25. When the size lookup failed, the length is
            /// Int64.MaxValue, so the percentage stays near zero.
            /// </summary>
            public float PercentComplete { get { return Convert.ToSingle((double)_fileProgress / _fileLength) * 100; } }
            /// <summary>
            /// Elapsed time is measured when the property is read, not when the event was raised,
            /// so reading it later gives a longer interval.
            /// </summary>
            public NetSpeed Speed { get { return new NetSpeed(_dataTransfered, DateTime.Now.Subtract(_beginDate)); } }
            public ProgressStatus Status { get { return _status; } }

        }

        public delegate void FtpProgressDelegate(object sender, FtpProgressEventAgrs args);

        /// <summary>
        /// Raised synchronously on the transferring thread: at the start of a download or of an
        /// upload from offset zero, once per buffer read including the last empty read, on an
        /// upload error, and at the end.
        /// </summary>
        public event FtpProgressDelegate FtpProgress;

        #endregion

        #region Attributes
        private string _host;
        private string _username;
        private string _password;
        private string _lastDirectory;

        /// <summary>
        /// Extra attempts after the first, so 0 means a single try. With 2, a failing transfer is
        /// tried three times, sleeping 1 s, then 2 s, and then 3 s after the last failure before
        /// returning false.
        /// </summary>
        private int _retries;

        /// <summary>
        /// Chunk size for reads and writes in both directions; one progress event is raised per
        /// chunk.
        /// </summary>
        private int _bufferLength = 2048;

        /// <summary>
        /// The setter always gives it a leading '/', and the getter adds the trailing one.
        /// </summary>
        private string _currentDirectory = "/";

        #endregion

        #region Constructors

        //Constructures

        public FtpClient() : this(null, null, null)
        {
        }

        public FtpClient(string host) : this(host, null, null)
        {
        }
        public FtpClient(string host, string username, string password)
            : this(host, username, password, 21)
        {
        }

        public FtpClient(string host, string username, string password, int port)
        {
            this._host = host;
            this._username = username;
            this._password = password;
            this.Port = port;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Get or sets Current Dir  -- Please Set This Correct
        /// </summary>
        public string CurrentDirectory
        {
            get
            {
                // The trailing '/' lets callers append a file name directly: "/pub" is returned as
                // "/pub/", so "a.txt" resolves to "/pub/a.txt".
                if (!_currentDirectory.EndsWith("/"))
                {
                    return _currentDirectory + "/";
                }

                return _currentDirectory;
            }

            set { _currentDirectory = this.AdjustDir(value); }
        }

        public string Host
        {
            get
            {
                var h = Port == 21 ? _host : string.Format("{0}:{1}", _host, Port);
                if (h.StartsWith("ftp://"))
                {
                    return h;
                }

                return "ftp://" + h;
            }
            set { _host = value; }
        }

        /// <summary>
        /// Set only by the constructor and by FromString's port entry.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Set Retry Count
        /// </summary>
        public int Retries
        {
            get { return _retries; }
            set
            {
                // Negative values are refused here; FromString skips them instead of calling this
                // setter.
                if (value < 0)
                {
                    throw new InvalidOperationException(ErrorMessages.RetryesLessThanZero);
                }
                _retries = value;
            }
        }

        /// <summary>
        /// Set Username and Password If needed
        /// </summary>
        public string Username
        {
            get
            {
                // With no user name set, requests log in as "anonymous".
                if (string.IsNullOrEmpty(_username))
                {
                    return "anonymous";
                }

                return _username;
            }
            set { _username = value; }
        }

        /// <summary>
        /// Private, so outside code can supply it only through a constructor or FromString.
        /// </summary>
        private string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        public static FtpClient FromAppSettings()
        {
            // Reads the connection string stored under the app setting "FtpParams".
            return FromAppSettings("FtpParams");
        }
        public static FtpClient FromAppSettings(string key)
        {
            return FromString(ConfigurationManager.AppSettings[key]);
        }
        public static FtpClient FromString(string ftpConfig)
        {
            FtpClient ftpClient = new FtpClient();
            if(ftpConfig != null)
            {
                // Entries are separated by ';' and applied left to right, so a repeated key keeps
                // its last value. Each entry is split at its first '=' only, so values may contain
                // '='. Keys match case-insensitively. E.g. "host=h;user=u;port=2121" sets Host,
                // Username and Port.
                foreach (var value in ftpConfig.Split(';'))
                {
                    var item = value.Split(new[] { '=' }, 2);
                    switch (item[0].ToLower())
                    {
                        case "host":
                        case "server":
                            ftpClient.Host = item[1];
                            break;
                        case "user":
                        case "userid":
                        case "username":
                            ftpClient.Username = item[1];
                            break;
                        case "pwd":
                        case "password":
                            ftpClient.Password = item[1];
                            break;
                        case "port":
                            ftpClient.Port = int.Parse(item[1]);
                            break;
                        case "dir":
                        case "directory":
                            ftpClient.CurrentDirectory = item[1];
                            break;
                        case "retry":
                        case "retries":
                            int retries;
                            // A retry value that is missing, not a number or negative is ignored,
                            // which keeps the default of 0.
                            if (item.Length > 1 && int.TryParse(item[1], out retries) && retries >= 0)
                            {
                                ftpClient.Retries = retries;
                            }
                            break;

                        // An unknown key throws with the key as its message; an empty entry, such
                        // as the one after a trailing ';', also lands here.
                        default:
                            throw new InvalidDataException(item[0]);
                    }
                }
            }

            // The "FtpDir" app setting is read on every call, even for a config string not taken
            // from app settings, and it overrides any dir entry.
            var ftpAppDir = ConfigurationManager.AppSettings["FtpDir"];
            if (ftpAppDir != null)
            {
                ftpClient.CurrentDirectory = ftpAppDir;
            }
            return ftpClient;
        }
        /// <summary>
        /// Download a File from FTP 
        /// </summary>
        /// <param name="sourceFilename">FTP source file name, can be full Path(/dir/dir/file.ext) or if you
        /// set currentdir propertly you can use only the file name (file.ext)</param>
        /// <param name="localFilename">Local file Name, where the file is going to be downloaded (can be full path)</param>
        /// <returns>true if download sucessfull!</returns>
        public bool Download(string sourceFilename, string localFilename)
        {
            return Download(sourceFilename, localFilename, false, false);
        }

        /// <summary>
        /// Download a File from FTP and gives permission to overwrite.
        /// </summary>
        /// <param name="sourceFilename">FTP source file name, can be full Path(/dir/dir/file.ext) or if you
        /// set currentdir propertly you can use only the file name (file.ext)</param>
        /// <param name="localFilename">Local file Name, where the file is going to be downloaded (can be full path)</param>
        /// <param name="permitOverwrite">true to permit overwriting a local file</param>
        /// <returns>true if download sucessfull!</returns>
        public bool Download(string sourceFilename, string localFilename, bool permitOverwrite)
        {
            return Download(sourceFilename, localFilename, permitOverwrite, false);
        }

        public bool Download(string sourceFilename, string localFilename, bool permitOverwrite, bool append)
        {
            // FileInfo caches whether the file exists, so existed is fixed before the first try,
            // and the object is rebuilt after each failure to see what that attempt wrote.
            var fi = new FileInfo(localFilename);
            var existed = fi.Exists;
            var retries = 0;
            while (retries <= this._retries)
            {
                try
                {
                    // A retry resumes the file that a failed attempt of this call began.
                    return Download(sourceFilename, fi, permitOverwrite, append || (retries != 0 && !existed));
                }
                catch
                {
                    // Any exception, including the target-exists check, counts as a failed try. An
                    // existing file with neither overwrite nor append fails every try and ends
                    // with false. With permitOverwrite on an existing file, every retry starts the
                    // file over.
                    retries++;
                    Thread.Sleep(1000 * retries);
                    fi = new FileInfo(localFilename);
                }
            }

            return false;
        }

        public bool Download(string sourceFilename, FileInfo targetFI)
        {
            var existed = targetFI.Exists;
            var retries = 0;
            while (retries <= this._retries)
            {
                try
                {
                    // Every retry appends, so a download resumes from the bytes already written.
                    // No try overwrites or appends to a file that existed before the call.
                    return Download(sourceFilename, targetFI, false, retries != 0 && !existed);
                }
                catch
                {
                    retries++;
                    Thread.Sleep(1000 * retries);
                    // Rebuilt so that the next attempt reads the current length of what the failed
                    // attempt wrote.
                    targetFI = new FileInfo(targetFI.FullName);
                }
            }
            return false;
        }

        public bool Download(string sourceFilename, FileInfo targetFI, bool permitOverwrite, bool append)
        {

            // An existing target needs permission to overwrite or a request to append; otherwise
            // the call throws before anything is sent to the server.
            if ((targetFI.Exists) & (!permitOverwrite) & (!append))
            {
                //Target File Exists
                throw new ApplicationException(ErrorMessages.TargetFileExists);
            }

            if (sourceFilename.Trim() == "")
            {
                //File Not Found
                throw new ApplicationException(ErrorMessages.FileNotFound);
            }

            // "/a/b.txt" and "a/b.txt" both become "/a/b.txt", while "b.txt" is taken from
            // CurrentDirectory.
            string url;
            //If we have a full path for source file parse it and separate the Directory and Filename
            if (sourceFilename.Contains("/"))
            {
                //With Full Path
                url = AdjustDir(sourceFilename);
            }
            //User only the file name so get full path
            else
            {
                url = this.CurrentDirectory + sourceFilename;
            }

            long offset;
            if (append)
            {
                try
                {
                    // A missing local file has no length, and the download starts from offset 0.
                    offset = targetFI.Length;
                }
                catch
                {
                    offset = 0;
                }
            }
            else
            {
                offset = 0;
            }
            var ftpUrl = string.Format("{0}{1}", Host, url);

            var request = GetRequest(ftpUrl);

            request.Method = WebRequestMethods.Ftp.DownloadFile;
            // ContentOffset makes the server start sending at that byte, so the appended data
            // continues the local file; e.g. a 4096-byte partial file resumes at byte 4096.
            request.ContentOffset = offset;
            request.UseBinary = true;

            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            {
                using (Stream reader = response.GetResponseStream())
                {

                    long dataTransfered = 0;
                    long fileProgress = offset;
                    string filename = Path.GetFileName(sourceFilename);

                    DateTime beginDate = DateTime.Now;
                    long fileLength;
                    // The size takes a second request, made while the download response is open.
                    // If it fails, the length becomes Int64.MaxValue, which keeps the skip check
                    // below false.
                    try
                    {
                        fileLength = GetFileSize(sourceFilename);
                    }
                    catch
                    {
                        fileLength = Int64.MaxValue;
                    }

                    if (FtpProgress != null)
                    {
                        FtpProgress.Invoke(this, new FtpProgressEventAgrs(filename, fileLength, fileProgress, FtpProgressEventAgrs.ProgressStatus.Starting, beginDate, dataTransfered));
                    }
                    // The local copy is already as long as the remote file, so nothing is written.
                    // The response is closed unopened. An empty remote file still makes the local one.
                    if (offset > 0 && offset >= fileLength)
                    {
                        return true;
                    }

                    // Append mode continues the partial file. Create truncates or creates it,
                    // which permitOverwrite has allowed above.
                    using (FileStream fs = targetFI.Open(append ? FileMode.Append : FileMode.Create, FileAccess.Write))
                    {
                        try
                        {
                            var buffer = new byte[this._bufferLength];
                            int bytesRead;
                            // The loop ends on the first zero-byte read, which writes nothing but
                            // still raises one last Downloading event.
                            do
                            {
                                bytesRead = reader.Read(buffer, 0, this._bufferLength);
                                fs.Write(buffer, 0, bytesRead);
                                fileProgress += bytesRead;
                                dataTransfered += bytesRead;
                                if (FtpProgress != null)
                                {
                                    FtpProgress.Invoke(this, new FtpProgressEventAgrs(filename, fileLength, fileProgress, FtpProgressEventAgrs.ProgressStatus.Downloading, beginDate, dataTransfered));
                                }
                            }
                            while (bytesRead > 0);

                            reader.Close();
                            fs.Flush();
                            fs.Close();
                        }
                        catch (Exception ex)
                        {
                            fs.Close();
                            throw ex;
                        }
                    }
                    reader.Close();
                    if (FtpProgress != null)
                    {
                        FtpProgress.Invoke(this, new FtpProgressEventAgrs(filename, fileLength, fileProgress, FtpProgressEventAgrs.ProgressStatus.Finished, beginDate, dataTransfered));
                    }
                }

                response.Close();
            }
            return true;
        }
        /// <summary>
        /// Create a New Directory on the FTP Server:
        /// </summary>
        /// <param name="dirpath">path to create i.E. /NewDir</param>
        public bool FtpCreateDirectory(string dirpath)
        {
            var ftpUrl = this.Host + AdjustDir(dirpath);
            var request = GetRequest(ftpUrl);
            request.Method = WebRequestMethods.Ftp.MakeDirectory;
            try
            {
                GetStringResponse(request);
            }
            catch (Exception ex)
            {
                // A 550 reply is taken as a missing parent: the last segment is dropped, the
                // parent is created recursively, and this directory is then tried again. E.g.
                // "/a/b" tries "/a", whose parent becomes "" and is sent as "/". Once the split
                // leaves a single part, as for "", the call returns false, which ends the
                // recursion.
                if (ex.Message.Contains("550"))
                {
                    var dirpathparts = new List<string>();
                    dirpathparts.AddRange(dirpath.Split('/'));
                    if (dirpathparts.Count > 1)
                    {
                        //Removo la última subdir
                        dirpathparts.RemoveAt(dirpathparts.Count - 1);
                        if (FtpCreateDirectory(string.Join("/", dirpathparts.ToArray())))
                        {
                            return FtpCreateDirectory(dirpath);
                        }
                    }
                }

                // Any other failure, or a parent that cannot be made, gives false rather than an
                // exception.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Delete the File
        /// </summary>
        /// <param name="filename">full path and name of the file to be deleted i.e.: /dir/file.ext</param>
        /// <returns>True if Delete Successfull</returns>
        public bool FtpDelete(string filename)
        {
            // GetFullPath applies the same relative-name rule as downloads. Any failure, including
            // a missing file, returns false.
            string fullPath = this.Host + GetFullPath(filename);

            var request = GetRequest(fullPath);

            request.Method = WebRequestMethods.Ftp.DeleteFile;
            try
            {
                GetStringResponse(request);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check the existence of the File 
        /// </summary>
        /// <param name="filename">full path and name of the file i.e.: /dir/file.ext</param>
        /// <returns>True if exist</returns>
        public bool FtpFileExists(string filename)
        {
            try
            {
                // Existence is tested by asking for the size, so only a WebException whose message
                // mentions 550 means absent; other errors are thrown on.
                GetFileSize(filename);
                return true;
            }
            catch (Exception ex)
            {
                if (ex is WebException && ex.Message.Contains("550"))
                {
                    return false;
                }

                throw ex;
            }
        }

        public string GetDirectory()
        {
            return GetDirectory(string.Empty);
        }
        public string GetDirectory(string directory)
        {
            string newdirectory;
            // Returns a full URL rather than a path. An empty argument gives Host plus
            // CurrentDirectory; any other value must start with '/' or an exception is thrown.
            if (string.IsNullOrEmpty(directory))
            {
                newdirectory = this.Host + CurrentDirectory;
                _lastDirectory = CurrentDirectory;
            }
            else
            {
                if (!directory.StartsWith("/"))
                {
                    throw new ApplicationException("Directory should start with /");
                }

                newdirectory = this.Host + directory;
                _lastDirectory = directory;
            }

            return newdirectory;
        }
        /// <summary>
        /// Get the size of a file
        /// </summary>
        /// <param name="filename">full path and name of the file i.e.: /dir/file.ext</param>
        /// <returns>size of the file</returns>
        public long GetFileSize(string filename)
        {
            string parsedFile;

            if (filename.Contains("/"))
            {
                parsedFile = AdjustDir(filename);
            }
            else
            {
                parsedFile = this.CurrentDirectory + filename;
            }

            var ftpUrl = Host + parsedFile;

            var request = GetRequest(ftpUrl);
            request.Method = WebRequestMethods.Ftp.GetFileSize;

            // The SIZE reply is read as text first. The size itself is the ContentLength that
            // GetSize reads from this request's response.
            GetStringResponse(request);
            return this.GetSize(request);
        }

        public FtpFileInfo[] ListDirectories()
        {
            return ListDirectories(CurrentDirectory);
        }
        public FtpFileInfo[] ListDirectories(string directory)
        {
            // Filters the detailed listing, so entries follow FtpFileInfo's parsing of each line.
            return ListDirectoryDetail(directory).Where(d => d.Type == FtpFileType.Directory).ToArray();
        }

        /// <summary>
        /// List the names in a directory
        /// </summary>
        public List<string> ListDirectory()
        {
            return ListDirectory(String.Empty);
        }
        public List<string> ListDirectory(string directory)
        {

            //create an ftp connection

            var ftp = GetRequest(GetDirectory(directory));


            //list directory content
            ftp.Method = WebRequestMethods.Ftp.ListDirectory;

            string str = this.GetStringResponse(ftp);

            //replace CRLF to CR, remove last instance
            str = str.Replace("\r\n", "\r").TrimEnd('\r');
            // Lines are normalised to CR, trailing CRs are trimmed, and the text is split, so an
            // empty listing yields a list holding one empty string.
            var result = new List<string>();
            result.AddRange(str.Split('\r'));
            return result;
        }

        /// <summary>
        /// List the entries of a directory with details
        /// </summary>
        public FtpFileInfo[] ListDirectoryDetail()
        {
            return ListDirectoryDetail(CurrentDirectory);
        }
        public FtpFileInfo[] ListDirectoryDetail(string directory)
        {
            var request = GetRequest(GetDirectory(directory));

            request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;

            string str = this.GetStringResponse(request);

            //replace CRLF to CR, remove last instance
            str = str.Replace("\r\n", "\r").TrimEnd('\r');
            var returncollection = new List<FtpFileInfo>();
            //split the string into a list
            foreach (var line in str.Split('\r'))
            {
                // Blank lines are skipped, so an empty listing gives an empty array. Each line is
                // parsed with the directory argument as given.
                if (!string.IsNullOrEmpty(line))
                {
                    returncollection.Add(new FtpFileInfo(line, directory));
                }
            }

            return returncollection.ToArray();

        }
        public FtpFileInfo[] ListFiles()
        {
            return ListFiles(CurrentDirectory);
        }
        public FtpFileInfo[] ListFiles(string directory)
        {
            return ListDirectoryDetail(directory).Where(d => d.Type == FtpFileType.File).ToArray();
        }
        /// <summary>
        /// Upload a File to the FTP Server:
        /// </summary>
        /// <param name="localFilename">Local Full Path and file name to be Uploaded (if Exists will be overwritten</param>
        public bool Upload(string localFilename)
        {
            // An empty target means the local file's name in CurrentDirectory.
            return Upload(localFilename, "");
        }

        public bool Upload(string localFilename, string targetFilename)
        {
            if (!File.Exists(localFilename))
            {
                throw new FileNotFoundException(ErrorMessages.FileNotFound, localFilename);
            }

            return Upload(new FileInfo(localFilename), targetFilename);
        }

        public bool Upload(FileInfo info, string targetFilename)
        {
            // A blank target becomes CurrentDirectory plus the local name, e.g. "/pub/" + "a.txt".
            if (targetFilename.Trim() == "")
            {
                targetFilename = this.CurrentDirectory + info.Name;
            }

            int retries = 0;
            while (retries <= this._retries)
            {
                // The file is reopened for every try. After a failure, the next try passes append,
                // so the private Upload resumes from the size already on the server.
                using (var fs = info.OpenRead())
                {

                    try
                    {
                        return Upload(fs, targetFilename, retries != 0);
                    }
                    catch
                    {
                        fs.Close();
                        retries++;
                        Thread.Sleep(1000 * retries);
                    }
                }

            }
            return false;
        }

        public bool Upload(Stream stream, string targetFilename)
        {
            try
            {
                // A single try from the start, and any failure returns false. The stream is closed
                // by the call, because the BinaryReader wrapping it is disposed.
                return Upload(stream, targetFilename, false);
            }
            catch
            {
                return false;
            }
        }


        #region Helperes

        private string AdjustDir(string path)
        {
            // "pub/a" becomes "/pub/a"; a path that already starts with '/' is returned unchanged.
            if (path.StartsWith("/"))
            {
                return path;
            }
            else
            {
                return "/" + path;
            }
        }
        private ICredentials GetCredentials()
        {
            return new NetworkCredential(this.Username, this.Password);
        }

        private string GetFullPath(string file)
        {
            if (file.Contains("/"))
            {
                return AdjustDir(file);
            }

            return this.CurrentDirectory + file;
        }
        private FtpWebRequest GetRequest(string url)
        {
            var request = (FtpWebRequest) WebRequest.Create(url);
            request.Credentials = this.GetCredentials();
            // With KeepAlive off, the control connection closes after each request, so every call
            // logs in again.
            request.KeepAlive = false;
            return request;
        }
        private long GetSize(FtpWebRequest ftp)
        {
            using (FtpWebResponse ftpResponse = (FtpWebResponse) ftp.GetResponse())
            {
                // For a size request, ContentLength holds the size of the remote file.
                var size = ftpResponse.ContentLength;
                ftpResponse.Close();
                return size;
            }
        }

        private string GetStringResponse(FtpWebRequest ftp)
        {
            //Get the result, streaming to a string
            string result;
            // GetResponse throws a WebException when the server refuses the command; callers look
            // for "550" in its message.
            using (FtpWebResponse response = (FtpWebResponse)ftp.GetResponse())
            {
                using (Stream responseStream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        result = reader.ReadToEnd();
                        reader.Close();
                    }
                    responseStream.Close();
                }
                response.Close();
            }
            return result;
        }


        private bool Upload(Stream stream, string targetFilename, bool append)
        {
            // Length is read before any seek, so it counts the whole stream.
            var contentLength = stream.Length;

            string parsedFile;

            if (targetFilename.Contains("/"))
            {
                parsedFile = AdjustDir(targetFilename);
            }
            else
            {
                parsedFile = this.CurrentDirectory + targetFilename;
            }

            var ftpUrl = string.Format("{0}{1}", Host, parsedFile);
            var request = this.GetRequest(ftpUrl);

            int offset;
            if (append)
            {
                try
                {
                    // The remote file's current size is the resume point; if it cannot be read,
                    // e.g. because the file is missing, the upload starts at 0.
                    offset = Convert.ToInt32(GetFileSize(targetFilename));
                }
                catch
                {
                    offset = 0;
                }
            }
            else
            {
                offset = 0;
            }

            // The remote file is already at least as long as the source, so the upload counts as
            // done without a transfer. An empty source still makes the remote file.
            if (offset > 0 && offset >= contentLength)
            {
                return true;
            }


            //Specify the command to be executed.
            if (offset == 0)
            {
                request.Method = WebRequestMethods.Ftp.UploadFile;
            }
            else
            {
                request.Method = WebRequestMethods.Ftp.AppendFile;
            }

            //Specify the connection type for data transfer.
            request.UseBinary = true;

            //Notify the server about the size of the uploaded file
            request.ContentLength = (stream.Length - offset);

            //buffer for stream.
            var data = new byte[this._bufferLength];

            //Number of bytes to be sent to FTP server at a time.
            var dataToSend = this._bufferLength;

            var filename = Path.GetFileName(targetFilename);
            // Starts at the offset, so progress counts the bytes already on the server, while
            // speed gets the difference, which is the bytes sent by this call.
            var dataTransfered = (long)offset;
            var beginDate = DateTime.Now;

            if (FtpProgress != null)
            {
                // The Starting event is raised only for a fresh upload, not for a resumed one.
                if (offset == 0)
                {
                    FtpProgress.Invoke(this, new FtpProgressEventAgrs(filename, contentLength, dataTransfered,
                                                            FtpProgressEventAgrs.ProgressStatus.Starting, beginDate, dataTransfered - offset));
                }
            }

            using (var reader = new BinaryReader(stream))
            {
                using (var output = request.GetRequestStream())
                {

                    try
                    {
                        if (offset > 0)
                        {
                            // A stream that cannot seek is moved forward by reading and discarding
                            // offset bytes.
                            if (reader.BaseStream.CanSeek)
                            {
                                reader.BaseStream.Seek(offset, SeekOrigin.Begin);
                            }
                            else
                            {
                                reader.Read(new byte[offset], 0, offset);
                            }
                        }

                        //We'll loop until all the bytes a sent to the FTP Server
                        while (dataToSend > 0)
                        {
                            //Starting to Read and upload filestream 
                            dataToSend = stream.Read(data, 0, this._bufferLength);
                            // Each chunk is written as it is read. dataToSend starts at the buffer
                            // size only so that the loop is entered, and the loop exits after the
                            // read that returns 0.
                            output.Write(data, 0, dataToSend);
                            dataTransfered += dataToSend;
                            if (FtpProgress != null)
                            {
                                FtpProgress.Invoke(this, new FtpProgressEventAgrs(filename, contentLength, dataTransfered, FtpProgressEventAgrs.ProgressStatus.Uploading, beginDate, dataTransfered - offset));
                            }
                        }
                    }
                    catch
                    {
                        // The ErrorRetry event comes before the rethrow, so the FileInfo overload
                        // can then retry with append.
                        if (FtpProgress != null)
                        {
                            FtpProgress.Invoke(this, new FtpProgressEventAgrs(filename, contentLength, dataTransfered, FtpProgressEventAgrs.ProgressStatus.ErrorRetry, beginDate, dataTransfered - offset));
                        }
                        throw;
                    }
                    finally
                    {
                        // Closing completes the upload: a server's refusal then is thrown.
                        output.Close();
                    }
                }
            }
            // Finished is raised only after the request stream has closed without an error.
            if (FtpProgress != null)
            {
                FtpProgress.Invoke(this, new FtpProgressEventAgrs(filename, contentLength, dataTransfered, FtpProgressEventAgrs.ProgressStatus.Finished, beginDate, dataTransfered - offset));
            }
            return true;
        }
        #endregion
        #endregion Helperes
    }
}
