/*
 * Reads a saved HTML page from a fixed local file, finds every "blog-category-" link in it, and
 * turns each into an absolute category URL plus a folder name taken from the link text. Each
 * category is queued on the thread pool, where PickPictures fetches the category page and any
 * further pages, gathers .jpg links with a regex, filters them, and downloads them into that
 * category's folder. Main then polls the pool once a second and finishes when no worker thread is
 * busy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WebSpider
{
    internal class Program
    {
        // A failed category fetch or download is given up after this many attempts.
        private const int Attempts = 10;

        private static void Main(string[] args)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("爬虫开始运行...");
            FileStream fileStream = File.OpenRead("C:/Users/Dalnoren/Desktop/getUrls.txt");
            StreamReader streamReader = new StreamReader(fileStream);
            string html = streamReader.ReadToEnd();
            streamReader.Close();
            List<SubIndex> subIndices = new List<SubIndex>();
            int linkCount = 0;
            int linkIndex = 0;
            SubIndex subIndex;
            // Each search starts one character past the previous hit, so every occurrence is
            // visited once in order; linkCount ends equal to subIndices.Count.
            while (html.IndexOf("blog-category-", linkIndex + 1) != -1)
            {
                linkCount++;
                linkIndex = html.IndexOf("blog-category-", linkIndex + 1);
                subIndex.urlFirstIndex = linkIndex;
                // All four bounds are inclusive: the URL runs from the prefix up to the character
                // before the next quote.
                subIndex.urlLastIndex = html.IndexOf("\"", linkIndex) - 1;
                // Skips the closing quote and one more character, so for text like
                // blog-category-12.html">Cats (5) the name starts at 'C' and ends before " (",
                // giving Cats.
                subIndex.nameFirstIndex = subIndex.urlLastIndex + 3;
                subIndex.nameLastIndex = html.IndexOf(" (", subIndex.nameFirstIndex) - 1;
                subIndices.Add(subIndex);
            }
            var urls = new List<Url>();
            for (int i = 0; i < linkCount; i++)
            {
                Url url;
                url.url = "http://sampleblog.example/" + html.Substring(subIndices[i].urlFirstIndex, subIndices[i].urlLastIndex - subIndices[i].urlFirstIndex + 1);
                // The name becomes a folder name, so characters that a file name can't hold turn into '_'.
                url.name = string.Join("_", html.Substring(subIndices[i].nameFirstIndex, subIndices[i].nameLastIndex - subIndices[i].nameFirstIndex + 1).Split(Path.GetInvalidFileNameChars()));
                urls.Add(url);
            }
            Console.ForegroundColor = ConsoleColor.Yellow;
            for (int i = 0; i < linkCount; i++)
            {
                Console.WriteLine("Url:{0}        Folder Name:{1}", urls[i].url, urls[i].name);
            }
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("链接收集完毕！");
            Console.WriteLine("开始抓取图片...");
            // Caps the pool at 10 worker threads, so at most 10 categories are processed at once
            // and the rest wait in the queue.
            ThreadPool.SetMinThreads(1, 1);
            ThreadPool.SetMaxThreads(10, 10);
            for (int i = 0; i < linkCount; i++)
            {
                ThreadPool.QueueUserWorkItem(PickPictures, new Picture { sourseUrl = urls[i].url, saveDirectory = urls[i].name });
            }
            // When the maximum and available worker counts are equal, no worker is running, which
            // is taken as every queued category being finished.
            while (true)
            {
                Thread.Sleep(1000);
                int maxt, avat, temp;
                ThreadPool.GetMaxThreads(out maxt, out temp);
                ThreadPool.GetAvailableThreads(out avat, out temp);
                if (maxt - avat == 0)
                {
                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console.WriteLine("图片抓取完毕w 享受你的小姐姐（大雾");
                    Console.ReadKey();
                    return;
                }
            }
        }


        /// <summary>
        /// Runs on a pool thread for one Picture: first builds the combined HTML of all pages, then
        /// extracts and downloads the images; a category that keeps failing is reported and
        /// abandoned without downloading.
        /// </summary>
        private static void PickPictures(object obj)
        {
            var picture = (Picture)obj;
            string htmlCode;
            // Any failure restarts the whole category from its first page a second later, until
            // Attempts have failed.
            int failures = 0;
            while (true)
            {
                try
                {
                    WebRequest request = WebRequest.Create(picture.sourseUrl);
                    WebResponse response = request.GetResponse();
                    Stream stream = response.GetResponseStream();
                    var reader = new StreamReader(stream, Encoding.UTF8);
                    htmlCode = reader.ReadToEnd();
                    response.Close();
                    int pageTurning = 1;
                    while (true)
                    {   
                        // The marker text is treated as meaning another page follows; with no
                        // marker, the pages gathered so far are final.
                        if (htmlCode.IndexOf("次のページへ移動する") == -1)
                        {
                            break;
                        }
                        // Removing every marker from the text gathered so far means the next check
                        // only sees a marker in the page just appended.
                        htmlCode = htmlCode.Replace("次のページへ移動する", string.Empty);
                        // The category id lies between the last '-' and the last '.' of the file
                        // name, so blog-category-12.html yields 12 and the first extra page is
                        // category12-1.html.
                        int idFirstIndex = Path.GetFileName(picture.sourseUrl).LastIndexOf("-") + 1;
                        int idLastIndex = Path.GetFileName(picture.sourseUrl).LastIndexOf(".") - 1;
                        string newUrl = "http://sampleblog.example/category" + Path.GetFileName(picture.sourseUrl).Substring(idFirstIndex, idLastIndex - idFirstIndex + 1) + "-" + pageTurning + ".html";
                        request = WebRequest.Create(newUrl);
                        response = request.GetResponse();
                        stream = response.GetResponseStream();
                        reader = new StreamReader(stream, Encoding.UTF8);
                        string htmlCodeNew = reader.ReadToEnd();
                        response.Close();
                        htmlCode += htmlCodeNew;
                        pageTurning++;
                    }
                    break;
                }
                catch
                {
                    if (++failures == Attempts)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(picture.sourseUrl + "抓取失败了QwQ");
                        Console.ForegroundColor = ConsoleColor.Green;
                        return;
                    }
                    Thread.Sleep(1000);
                    continue;
                }
            }


            var imglinks = new List<string>();
            // Matches https links ending in .jpg (any case); Groups[0] is the whole matched URL.
            string rs = @"https://([\w-]+\.)+[\w-]+(/[\w- ./?%&=]*)+\.jpg";
            Regex regex = new Regex(rs, RegexOptions.IgnoreCase);
            MatchCollection matchs = regex.Matches(htmlCode);
            for (int i = 0; i < matchs.Count; i++)
            {
                // One exact image URL is always left out of the list.
                if (matchs[i].Groups[0].Value != "https://images.sampleblog.example/d/a/y/sampleblog/20170917_060838_270.jpg")
                {
                    imglinks.Add(matchs[i].Groups[0].Value);
                }
            }

            for (int i = 0; i < imglinks.Count; i++)
            {
                // Drops links whose last 's' sits just before the last '.', such as
                // .../photo_s.jpg; i is stepped back so the element that shifts into slot i is
                // checked too.
                if (imglinks[i].LastIndexOf('s') == imglinks[i].LastIndexOf('.') - 1)
                {
                    imglinks.RemoveAt(i);
                    i--;
                }
            }
            // Creates the category folder, and any missing parents, before the first download; it
            // does nothing if the folder exists.
            Directory.CreateDirectory("C:/Users/Dalnoren/Pictures/爬虫抓图/" + picture.saveDirectory);
            // One WebClient serves every download in this category in turn and is disposed once
            // all links have been tried.
            WebClient wcDownloader = new WebClient();
            for (int i = 0; i < imglinks.Count; i++)
            {
                // Retries the same file a second later; after Attempts failures it is skipped.
                failures = 0;
                while (true)
                {
                    try
                    {
                        Console.WriteLine("开始下载：" + Path.GetFileName(imglinks[i]));
                        // The saved file keeps the name from the URL, so two links with the same
                        // file name write to the same path.
                        wcDownloader.DownloadFile(imglinks[i], "C:/Users/Dalnoren/Pictures/爬虫抓图/" + picture.saveDirectory + "/" + Path.GetFileName(imglinks[i]));
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine(Path.GetFileName(imglinks[i]) + "下载完毕");
                        Console.ForegroundColor = ConsoleColor.Green;
                        break;
                    }
                    catch
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        // The counter is raised here, so the last attempt prints the message
                        // without the retry note.
                        Console.WriteLine(Path.GetFileName(imglinks[i]) + (++failures < Attempts ? "下载失败了QwQ 稍后会重新下载" : "下载失败了QwQ"));
                        Console.ForegroundColor = ConsoleColor.Green;
                        if (failures == Attempts)
                        {
                            break;
                        }
                        Thread.Sleep(1000);
                        continue;
                    }
                } 
            }
            wcDownloader.Dispose();
        }
        /// <summary>
        /// Handed to the pool as the work-item state: the category URL to fetch and the folder name
        /// to save into.
        /// </summary>
        private class Picture
        {
            public string sourseUrl;
            public string saveDirectory;
        }

        /// <summary>
        /// Inclusive character positions of one link's URL and name inside the saved HTML.
        /// </summary>
        private struct SubIndex
        {
            public int urlFirstIndex;
            public int urlLastIndex;
            public int nameFirstIndex;
            public int nameLastIndex;
        }

        /// <summary>
        /// An absolute category URL with its folder-safe name.
        /// </summary>
        private struct Url
        {
            public string url;
            public string name;
        }
    }
}
