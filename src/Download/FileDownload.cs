/*
 * Covers files offered for download and the activities behind uploaded temporary files.
 * DownloadRequestHelper keeps each FileDownload in a map under its random key, and Peek finds it
 * there without removing it. An uploaded file gets a TemporaryUploadedFileActivity, and the client
 * receives its id encrypted as TempFileKey. GetActivity decrypts that key and fetches the
 * activity, giving null for a key that does not decrypt.
 */
using System.Collections.Concurrent;
using QuaraNo.Cms.Activities;

namespace QuaraNo.Cms.Download
{
    public class FileDownload(Guid session, FileInfo file, string filename)
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so the key fits in a URL path as is.
        /// </summary>
        public string Key { get; } = Guid.NewGuid().ToString("N");

        public Guid Session { get; } = session;

        public FileInfo File { get; } = file;

        public string Filename { get; } = filename;
    }

    public interface IDownloadRequestHelper
    {
        void Add(FileDownload download);

        FileDownload Peek(CmsRequestContext requestContext, string key);
    }

    public class DownloadRequestHelper : IDownloadRequestHelper
    {
        readonly ConcurrentDictionary<string, FileDownload> downloads = new();

        /// <summary>
        /// The indexer replaces any entry already stored under the same key.
        /// </summary>
        public void Add(FileDownload download) => downloads[download.Key] = download;

        /// <summary>
        /// Looks up by key only; an unknown key gives null, which DownloadHandler answers with 404.
        /// </summary>
        public FileDownload Peek(CmsRequestContext requestContext, string key) => downloads.GetValueOrDefault(key);
    }

    [ActivityLabel("TemporaryUploadedFile")]
    public class TemporaryUploadedFileActivity : ActivityBase<TemporaryUploadedFileActivity>
    {
        string temporaryFilePath;

        // A new FileInfo on each read, so Exists tells what is on disk now.
        public FileInfo TemporaryFile
        {
            get => new(temporaryFilePath);
            // Only the full path is kept, and the getter builds a new FileInfo from it on each
            // read.
            set => temporaryFilePath = value.FullName;
        }
    }

    /// <summary>
    /// TempFileKey is the activity id, encrypted.
    /// </summary>
    public class TemporaryUploadedFileModel
    {
        public string TempFileKey { get; set; }

        public FileInfo File { get; set; }

        public string Filename { get; set; }

        public TemporaryUploadedFileActivity GetActivity(CmsRequestContext requestContext)
        {
            // A key that does not decrypt gives null from Retrieve, and FetchById then returns
            // null as well.
            return requestContext.GetService<ICmsActivitiesService>().FetchById<TemporaryUploadedFileActivity>(requestContext.EncryptedKey().Retrieve<uint?>(TempFileKey));
        }
    }
}
