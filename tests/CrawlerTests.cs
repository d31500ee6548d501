/*
 * End-to-end tests of the crawler and login windows. A local HTTP server serves a fixed set of
 * pages, and a TDS server from SqlServerStub records each ADD_URLS call as a row. Each test shows
 * a form, fills controls found by name and clicks buttons with PerformClick. It then pumps Windows
 * messages in WaitForRows until no new row has come for three seconds, and compares the stored
 * rows with the served pages and the count of message boxes closed meanwhile.
 */
namespace PCrawler.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using SqlServerStub;
    using Xunit;

    public class CrawlerTests : IDisposable
    {
        // The site of ../shared/site, served by the test, with a logo over 8000 bytes and a chain of
        // 300 pages for stopping a crawl.
        private static readonly string Site = StartSite();
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own server on a
        /// system-chosen port and a fresh table file.
        /// </summary>
        private readonly TdsServer server = new TdsServer(0, System.IO.Path.GetTempFileName());
        private readonly string connStr;
        private int messageBoxes;

        public CrawlerTests()
        {
            server.Start();
            connStr = "Data Source=127.0.0.1," + server.Port + ";Initial Catalog=PCrawler;User ID=sa;Password=x";
        }

        /// <summary>
        /// Leaves Application.OpenForms empty for the next test; ExitClosesTheCrawlerWindow asserts
        /// exactly that.
        /// </summary>
        public void Dispose()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                f.Dispose();
        }

        /// <summary>
        /// Unknown paths give null, which StartSite turns into 404. For chain/5.html, Substring(6)
        /// is "5.html", split at '.' gives 5, so the link is ../chain/6.html, which resolves to
        /// /chain/6.html; chain/300.html has no link.
        /// </summary>
        private static byte[] Page(string path)
        {
            if (path.StartsWith("chain/"))
                return Encoding.UTF8.GetBytes(path == "chain/300.html" ? "end" : "<a href=\"../chain/" + (int.Parse(path.Substring(6).Split('.')[0]) + 1) + ".html\">next</a>");
            switch (path)
            {
                case "index.html": return Encoding.UTF8.GetBytes("<h1>Index</h1><a href=\"a.html\">A</a> <a href=\"b.html\">B</a> <a href=\"a.html\">A again</a> <a href=\"" + Site + "c.html\">C</a> <img src=\"img/logo.png\">");
                case "a.html": return Encoding.UTF8.GetBytes("<h1>A</h1><a href=\"index.html\">home</a> <a href=\"sub/d.html\">D</a>");
                case "b.html": return Encoding.UTF8.GetBytes("<h1>B</h1><a href=\"a.html\">A</a>");
                case "c.html": return Encoding.UTF8.GetBytes("<h1>C</h1><a href=\"b.html\">B</a> <a href=\"" + Site + "sub/d.html\">D</a>");
                case "sub/d.html": return Encoding.UTF8.GetBytes("<h1>D</h1><a href=\"../b.html\">B</a>");
                case "img/logo.png": return Enumerable.Range(0, 9000).Select(i => (byte)(i * 7)).ToArray();
            }
            return null;
        }

        /// <summary>
        /// Binds to port 0 to get a port free at that moment, then releases it; the login test uses
        /// it as a server where nothing listens.
        /// </summary>
        private static int FreePort()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        private static string StartSite()
        {
            string site = "http://127.0.0.1:" + FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(site);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    byte[] page = Page(ctx.Request.Url.AbsolutePath.Substring(1));
                    ctx.Response.StatusCode = page == null ? 404 : 200;
                    if (page != null)
                        ctx.Response.OutputStream.Write(page, 0, page.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return site;
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        // Pumps the form's messages until no row is added for three seconds; closes and counts
        // any message box shown meanwhile.
        private List<Row> WaitForRows(Action action)
        {
            // A Windows Forms timer ticks on the UI thread only while messages are pumped, here by
            // the DoEvents calls below and inside action.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // Any open form that is neither the crawler nor the login window is counted as a
                // message box and closed.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !(f is ufCrawler || f is ufLoginForm)).ToArray())
                {
                    messageBoxes++;
                    f.Close();
                }
            };
            timer.Start();
            action();
            // -1 matches no row count, so the first pass always resets quiet; e.g. rows reaching 5
            // at 1.2 s end the loop near 4.2 s.
            int count = -1;
            for (DateTime quiet = DateTime.Now; DateTime.Now - quiet < TimeSpan.FromSeconds(3);)
            {
                Application.DoEvents();
                Thread.Sleep(20);
                if (server.Rows.Count != count)
                {
                    count = server.Rows.Count;
                    quiet = DateTime.Now;
                }
            }
            timer.Dispose();
            lock (server.Rows)
                return server.Rows.ToList();
        }

        /// <summary>
        /// Sets the start URL and the algorithm's combo index, then clicks Crawl on a form shown
        /// without a modal loop.
        /// </summary>
        private ufCrawler Crawl(string start, int algorithm)
        {
            ufCrawler crawler = new ufCrawler(connStr);
            crawler.Show();
            Find<TextBox>(crawler, "urlEdit").Text = Site + start;
            Find<ComboBox>(crawler, "cmbAlg").SelectedIndex = algorithm;
            Find<Button>(crawler, "btnCrawl").PerformClick();
            return crawler;
        }

        [Theory]
        [InlineData(0, "index.html a.html b.html sub/d.html img/logo.png")]
        [InlineData(1, "index.html a.html b.html sub/d.html img/logo.png")]
        [InlineData(2, "index.html a.html b.html sub/d.html img/logo.png")]
        [InlineData(3, "c.html sub/d.html b.html")]
        [InlineData(4, "a.html")]
        public void CrawlStoresEachPageOnceWithItsOwnBytes(int algorithm, string expected)
        {
            // As on Windows under a debugger: a control touched off the UI thread throws.
            Control.CheckForIllegalCrossThreadCalls = true;
            List<Row> rows = WaitForRows(() => Crawl("index.html", algorithm));
            // Both sides are sorted relative paths, so order does not matter, but a page stored
            // twice adds an extra entry and fails.
            Assert.Equal(expected.Split(' ').OrderBy(u => u), rows.Select(r => r.UrlString.Substring(Site.Length)).OrderBy(u => u));
            // Each stored WebPage must equal the served bytes, which also covers the 9000-byte
            // logo.
            Assert.All(rows, r => Assert.Equal(Page(r.UrlString.Substring(Site.Length)), r.WebPage));
            Assert.Equal(0, messageBoxes);
        }

        [Fact]
        public void CrawlOfAnAddressThatDoesNotAnswerStoresAndShowsNothing()
        {
            Assert.Empty(WaitForRows(() => Crawl("missing.html", 3)));
            Assert.Equal(0, messageBoxes);
        }

        [Fact]
        public void StopEndsACrawlEarlyAndCrawlAgainStoresRows()
        {
            ufCrawler crawler = null;
            int stopped = WaitForRows(() =>
            {
                crawler = Crawl("chain/0.html", 3);
                // Pumps messages without sleeping until the crawl has stored 3 rows or 30 seconds
                // pass.
                for (DateTime start = DateTime.Now; server.Rows.Count < 3 && DateTime.Now - start < TimeSpan.FromSeconds(30);)
                    Application.DoEvents();
                Find<Button>(crawler, "btnStop").PerformClick();
            }).Count;
            // At least the 3 rows waited for, and fewer than 250 proves Stop ended the crawl
            // before the chain did.
            Assert.InRange(stopped, 3, 250);

            Find<ComboBox>(crawler, "cmbAlg").SelectedIndex = 1;
            // The URL box still holds chain/0.html, so this crawls the same chain with combo index
            // 1.
            List<Row> rows = WaitForRows(() => Find<Button>(crawler, "btnCrawl").PerformClick());
            // server.Rows still holds the stopped crawl's rows first, so skipping that many leaves
            // only the second crawl's.
            Assert.Equal(300, rows.Skip(stopped).Select(r => r.UrlString).Distinct().Count());
            Assert.Equal(0, messageBoxes);
        }

        [Fact]
        public void ExitClosesTheCrawlerWindow()
        {
            ufCrawler crawler = new ufCrawler(connStr);
            crawler.Show();
            Find<Button>(crawler, "btnExit").PerformClick();
            Application.DoEvents();
            Assert.Empty(Application.OpenForms);
        }

        [Fact]
        public void LoginOpensTheStandInAndRefusesADeadServer()
        {
            ufLoginForm login = new ufLoginForm();
            login.Show();
            // SqlClient reads the comma as a port separator; the password stays empty, which the
            // TDS server accepts.
            Find<TextBox>(login, "txtServer").Text = "127.0.0.1," + server.Port;
            Find<TextBox>(login, "txtUser").Text = "sa";
            WaitForRows(() => Find<Button>(login, "btnLogin").PerformClick());
            Assert.Equal(DialogResult.OK, login.DialogResult);
            Assert.Equal(0, messageBoxes);
            using (SqlConnection conn = new SqlConnection(login.ConnStr))
                conn.Open();

            login = new ufLoginForm();
            login.Show();
            Find<TextBox>(login, "txtServer").Text = "127.0.0.1," + FreePort();
            // Nothing listens on the fresh port, so Open fails, the form shows one error box and
            // stays open.
            WaitForRows(() => Find<Button>(login, "btnLogin").PerformClick());
            Assert.NotEqual(DialogResult.OK, login.DialogResult);
            Assert.Equal(1, messageBoxes);
            Assert.True(login.Visible);

            Find<Button>(login, "btnCancel").PerformClick();
            Assert.Equal(DialogResult.Cancel, login.DialogResult);
        }
    }
}
