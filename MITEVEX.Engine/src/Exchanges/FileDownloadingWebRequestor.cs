/*
 * Downloads a web resource to a file and reports progress to an optional callback as bytes
 * received and total bytes expected, and completes when the download finishes.
 */
using System.Net;

namespace MITEVEX.Engine.Exchanges
{
    public class FileDownloadingWebRequestor
    {
        // Constructor.
        public FileDownloadingWebRequestor()
        {
        }

        public async Task DownloadFile(string webUrl, string fileNameAndPath, Action<long, long> UpdateProgress)
        {
            using var wc = new WebClient();
            // The null check sits inside the handler, so a null callback is allowed and progress
            // events are simply dropped.
            wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler((s, e) => { if (UpdateProgress != null) { UpdateProgress(e.BytesReceived, e.TotalBytesToReceive); } });
            await wc.DownloadFileTaskAsync(webUrl, fileNameAndPath);
        }
    }
}
