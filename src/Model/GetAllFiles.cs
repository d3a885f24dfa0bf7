/*
 * The reply to a file listing, holding either a page of files with its total count or an error,
 * plus the endpoint template whose slots are the device id, the skip count and the page size.
 */
namespace SolreTor.Model
{
    public class GetAllFiles
    {
        public FilesPage result { get; set; }
        public ApiError Error { get; set; }

        public static string GetgetAllFiles() => ApiLinks.Api + "/api/services/app/File/GetAll?DeviceId={0}&SkipCount={1}&MaxResultCount={2}";

        /// <summary>
        /// Gives the base URL as ApiLinks.Api returns it, with any trailing slash removed.
        /// </summary>
        public static string GetApiHostname() => ApiLinks.Api;

        public class FilesPage
        {
            public long TotalCount { get; set; }
            public List<FileItem> Items { get; set; }
        }

        public class FileItem
        {
            public long Id { get; set; }
            public string FileName { get; set; }
            public string FileType { get; set; }
        }
    }
}
