// Runs the built spider as a user does: in a fresh working folder holding getUrls.txt, pointed at the
// stand-in blog stubs/SampleBlog, under script(1) so that its closing Console.ReadKey has a terminal.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace WebSpider.Tests
{
    public class SpiderTests : IDisposable
    {
        /// <summary>
        /// Text the spider prints when it has finished every category; waiting for it marks the end
        /// of a run, after which the spider still waits for a key before exiting.
        /// </summary>
        private const string Closing = "图片抓取完毕w";
        /// <summary>
        /// Site folder beside the test assembly; tests that change files work on a copy made by
        /// CopySite so this tree stays intact.
        /// </summary>
        private static readonly string Site = Path.Combine(AppContext.BaseDirectory, "site");
        /// <summary>
        /// Each test instance gets its own temporary working folder for both processes, removed
        /// again in Dispose.
        /// </summary>
        private readonly string work = Directory.CreateTempSubdirectory("webspider").FullName;
        private readonly int port;
        private readonly Dictionary<Process, StringBuilder> outputs = new Dictionary<Process, StringBuilder>();

        public SpiderTests()
        {
            // Binding port 0 lets the system pick a free loopback port; it is released at once so
            // the blog proxy can bind it, and both processes learn it through the proxy variables.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // On Unix "C:/Users/…" is not rooted, so this makes a relative folder inside the
            // working folder, holding getUrls.txt copied from the site's index page.
            Directory.CreateDirectory(Path.Combine(work, "C:/Users/Dalnoren/Desktop"));
            File.Copy(Path.Combine(Site, "index.html"), Path.Combine(work, "C:/Users/Dalnoren/Desktop/getUrls.txt"));
        }

        [Fact]
        public void DownloadsEveryFullSizePictureIntoItsCategoryFolder()
        {
            StartBlog(Site);
            Process spider = StartSpider();
            WaitFor(spider, Closing);
            Assert.Contains("Url:http://sampleblog.example/blog-category-1.html        Folder Name:风景", Output(spider));
            Assert.Contains("Url:http://sampleblog.example/blog-category-2.html        Folder Name:Cats", Output(spider));
            AssertPictures(Site);
            // The written line answers the spider's final key wait, so it can exit with code 0
            // within 30 seconds.
            spider.StandardInput.WriteLine();
            Assert.True(spider.WaitForExit(30000), Output(spider));
            Assert.Equal(0, spider.ExitCode);
        }

        [Fact]
        public void RetriesFailedCategoryFetchesAndDownloads()
        {
            string site = CopySite();
            string missing = Path.Combine(site, "images/d/a/y/sampleblog/20170903_080000_104.jpg");
            // With the picture moved away, its first downloads get 404 answers.
            File.Move(missing, missing + ".away");
            Process spider = StartSpider();
            WaitFor(spider, "开始抓取图片...");
            // Nothing listens on the port yet, so the spider's first category fetches fail until
            // the blog starts.
            Thread.Sleep(2000); // the category fetches fail while the blog is down
            StartBlog(site);
            WaitFor(spider, "20170903_080000_104.jpg下载失败了");
            // Restoring the picture after its first failure lets a later retry succeed, so all six
            // pictures are expected.
            File.Move(missing + ".away", missing);
            WaitFor(spider, Closing);
            AssertPictures(site);
        }

        [Fact]
        public void GivesUpOnACategoryOrPictureThatKeepsFailing()
        {
            string site = CopySite();
            File.Delete(Path.Combine(site, "images/d/a/y/sampleblog/20170901_080000_101.jpg"));
            // The appended link names a page the site lacks, so that category fails on every try,
            // like the deleted picture.
            File.AppendAllText(Path.Combine(work, "C:/Users/Dalnoren/Desktop/getUrls.txt"), "<a href=\"blog-category-3.html\">Gone (1)</a>");
            StartBlog(site);
            Process spider = StartSpider();
            WaitFor(spider, Closing);
            Assert.Contains("http://sampleblog.example/blog-category-3.html抓取失败了QwQ", Output(spider));
            // Including the line end pins the whole message rather than a prefix of a longer one.
            Assert.Contains("20170901_080000_101.jpg下载失败了QwQ" + Environment.NewLine, Output(spider));
            AssertPictures(site, "20170901_080000_101.jpg");
        }

        private string CopySite()
        {
            string site = Path.Combine(work, "site");
            foreach (string file in Directory.GetFiles(Site, "*", SearchOption.AllDirectories))
            {
                // The substring keeps the leading separator and the path below Site, so appending
                // it to the copy root mirrors the tree.
                string copy = site + file.Substring(Site.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy);
            }
            return site;
        }

        private void AssertPictures(string site, params string[] lost)
        {
            // Expected names per category folder, already in ordinal order to match the sorted
            // listing below.
            var folders = new Dictionary<string, string[]>
            {
                { "风景", new[] { "20170901_080000_101.jpg", "20170901_080000_102.jpg", "20170902_080000_103.jpg", "20170903_080000_104.jpg" } },
                { "Cats", new[] { "20170910_080000_201.jpg", "20170910_080000_202.jpg" } },
            };
            foreach (var folder in folders)
            {
                string[] files = Directory.GetFiles(Path.Combine(work, "C:/Users/Dalnoren/Pictures/爬虫抓图", folder.Key));
                // Except drops the pictures expected lost; Assert.Equal compares the sequences in
                // order, hence the ordinal sort of the listing.
                Assert.Equal(folder.Value.Except(lost), files.Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
                foreach (string file in files)
                {
                    // Each download must equal, byte for byte, the file the proxy serves from its
                    // images folder.
                    Assert.Equal(File.ReadAllBytes(Path.Combine(site, "images/d/a/y/sampleblog", Path.GetFileName(file))), File.ReadAllBytes(file));
                }
            }
        }

        private void StartBlog(string site)
        {
            // The ready line is printed only after the certificate PEM is written, so waiting for
            // it ensures SSL_CERT_FILE names an existing file.
            WaitFor(Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "SampleBlog.dll"), port.ToString(), site, Path.Combine(work, "blog.pem") }), "Sample blog proxy on");
        }

        private Process StartSpider()
        {
            // script gives the spider a pseudo-terminal for its key wait; -q silences it, -e
            // passes on the child's exit code, -c runs the command, and the typescript goes to
            // /dev/null.
            return Start("script", new[] { "-qec", "dotnet '" + Path.Combine(AppContext.BaseDirectory, "WebSpider.dll") + "'", "/dev/null" });
        }

        private Process Start(string fileName, string[] arguments)
        {
            var info = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = work,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            info.Environment["HTTP_PROXY"] = info.Environment["HTTPS_PROXY"] = "http://127.0.0.1:" + port;
            // TLS to the picture host validates against the self-signed certificate the blog
            // writes here.
            info.Environment["SSL_CERT_FILE"] = Path.Combine(work, "blog.pem");
            var process = new Process { StartInfo = info };
            var output = new StringBuilder();
            // The handler runs on another thread, so lines are appended under the lock that Output
            // also takes.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            outputs[process] = output;
            return process;
        }

        private string Output(Process process)
        {
            lock (outputs[process]) return outputs[process].ToString();
        }

        private void WaitFor(Process process, string text)
        {
            // Polls every 100 ms and fails after 60 seconds, showing the output so far.
            for (var watch = Stopwatch.StartNew(); !Output(process).Contains(text); Thread.Sleep(100))
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "no \"" + text + "\" in:\n" + Output(process));
            }
        }

        public void Dispose()
        {
            foreach (Process process in outputs.Keys)
            {
                if (!process.HasExited)
                {
                    // Kill(true) also ends the tree under script, so no child keeps the working
                    // folder busy before it is deleted.
                    process.Kill(true);
                }
                process.WaitForExit();
            }
            Directory.Delete(work, true);
        }
    }
}
