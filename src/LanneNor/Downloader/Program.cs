/*
 * Console entry point that downloads one URL, from the first argument or a built-in default, twice
 * into one folder, from the second argument or a default, under two different names. It then polls
 * the manager every second until it reports Finished, Error or NotFound.
 */
using System;
using DraneRia.Core;
using DraneRia.Data;

namespace LanneNor.Downloader
{
    class Program
    {
        static void Main(string[] args)
        {
            var url = new Uri(args.Length > 0 ? args[0] : "http://www.downloads.example/ysd.exe");
            var folder = args.Length > 1 ? args[1] : @"c:\temp2\";
            // True numbers an existing name instead of overwriting it, e.g. Test2(1).part.
            DownloadItem item2 = new DownloadItem(new DownloadItemData(url, folder, "Test2.part", true));
            DownloadItem item1 = new DownloadItem(new DownloadItemData(url, folder, "Test1.part", true));
            DownloadManager downloadManager = new DownloadManager();
            downloadManager.DownloadItems.Add(item1);
            downloadManager.DownloadItems.Add(item2);

            downloadManager.DownloadAsync();

            while (downloadManager.State.State != DownloadState.Finished && downloadManager.State.State != DownloadState.Error && downloadManager.State.State != DownloadState.NotFound)
            {
                System.Threading.Thread.Sleep(1000);
            }

            downloadManager.StopAndWait(100);
            // Under Mono a download still between its retries keeps the process alive, so it ends
            // here explicitly.
            Environment.Exit(0);
        }
    }
}
