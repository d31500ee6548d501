/*
 * Crawls the web from a start URL typed into the form. Each page's href and src attribute values
 * are pulled out with a regex, resolved against the page's address and stored, with the downloaded
 * bytes of each found URL, through the ADD_URLS stored procedure. The combo box picks the
 * strategy: index 0 runs the serial Parser on the BackgroundWorker, and indexes 1 to 4 run
 * _Parser, which uses tasks, Parallel.ForEach or PLINQ over a BlockingCollection and a
 * ConcurrentDictionary. Both paths recurse, because each saving method parses every page it
 * stores, which queues more URLs. Crawl resets the queues, visited sets and token before each run,
 * and Stop sets isCanceled, which the loops check on every match.
 */
namespace PCrawler
{
	using System;
	using System.Collections;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data;
	using System.Data.SqlClient;
	using System.Drawing;
	using System.Linq;
	using System.Net;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows.Forms;

    public class ufCrawler : Form
    {
        /// <summary>
        /// URLs found by the serial path and waiting to be stored; EnqueueURLs fills it and
        /// SaveAllDataDB drains it, including from nested calls.
        /// </summary>
        private Queue queURLs;
        /// <summary>
        /// URLs the serial path has already queued, with the URL as both key and value, so each URL
        /// is queued at most once per run.
        /// </summary>
        private Dictionary<string, string> visitedURLS;
        /// <summary>
        /// Shared queue for modes 1 to 4; _EnqueueURLs adds to it, and _SaveAllDataDB reads it and
        /// removes items with TryTake.
        /// </summary>
        private BlockingCollection<string> _queueURLs;
        /// <summary>
        /// Maps each found URL to itself when first added; _SaveAllDataDB swaps the value to ""
        /// through TryUpdate to claim a URL, so only one thread stores it.
        /// </summary>
        private ConcurrentDictionary<string, string> _visitedURL;
        private CancellationTokenSource tokenSource = new CancellationTokenSource();
        private CancellationToken token;
        /// <summary>
        /// Built in mode 4: each queued URL maps to one 1 per occurrence, so a group's size is how
        /// often the URL was queued.
        /// </summary>
        private ILookup<string, int> map;
        /// <summary>
        /// Shared by every thread; AddUrls locks on it and opens it on first use.
        /// </summary>
        private SqlConnection conn;
        private WebClient webClient;
        /// <summary>
        /// ThreadStatic gives each thread its own copy: the bytes of the page about to be stored,
        /// written just before AddUrls reads them on the same thread.
        /// </summary>
        [ThreadStatic]
        private static byte[] html;
        /// <summary>
        /// Set by Stop and cleared by Crawl; the match loops test it once per match.
        /// </summary>
        private bool isCanceled = false;
        private Label label1;
        private TextBox urlEdit;
        private Button btnCrawl;
        private Button btnExit;
        private Button btnStop;
        private BackgroundWorker backWorker;
        private ProgressBar progressBar1;
        private Label label2;
        private ComboBox cmbAlg;
        /// <summary>
        /// Count of matches handled on the current page, sent to the progress bar.
        /// </summary>
        private int currIndex = 0;
        private IContainer components = null;

        public ufCrawler(string connStr)
        {
            // The connection is only created here; AddUrls opens it when it is first used.
            this.InitializeComponent();
            this.conn = new SqlConnection(connStr);
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void ufCrawler_Load(object sender, EventArgs e)
        {
            webClient = new WebClient();
            // Selecting Serial also fires SelectedIndexChanged, which shows the progress bar.
            cmbAlg.SelectedIndex = 0;
        }
        /// <summary>
        /// Builds fresh queues, visited sets and a new token source, so nothing carries over from
        /// an earlier run. Index -1 (no selection) falls into the second branch and returns;
        /// indexes 1 to 4 download the first page on the UI thread before _Parser starts its tasks.
        /// </summary>
        private void btnCrawl_Click(object sender, EventArgs e)
        {
            isCanceled = false;
            queURLs = new Queue();
            visitedURLS = new Dictionary<string, string>();
            _queueURLs = new BlockingCollection<string>();
            _visitedURL = new ConcurrentDictionary<string, string>();
            tokenSource = new CancellationTokenSource();
            token = tokenSource.Token;
            if (cmbAlg.SelectedIndex == 0)
                backWorker.RunWorkerAsync(this.urlEdit.Text);
            else if (cmbAlg.SelectedIndex < 1)
                return;
            else
                _Parser(LoadSiteContent(this.urlEdit.Text), new Uri(this.urlEdit.Text), cmbAlg.SelectedIndex);

        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            // For the serial mode, the Parser loop stops through isCanceled.
            currIndex = 0;
            isCanceled = true;
            if (cmbAlg.SelectedIndex == 0)
                backWorker.CancelAsync();
            else
            {
                // Each Crawl makes a new token source, so a cancelled token stops only the
                // current run.
                if (token.CanBeCanceled)
                    tokenSource.Cancel();
            }
        }

        private void backWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread; the value is currIndex, which stays within the Maximum set by
            // Parser for the current page.
            progressBar1.Value = e.ProgressPercentage;
        }

        private void backWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread, so the start URL comes as the argument and Parser sets
            // progressBar1 properties through Invoke.
            Parser(LoadSiteContent((string)e.Argument), new Uri((string)e.Argument));
        }

        private void cmbAlg_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only the serial path reports progress, so the bar is shown for index 0 alone.
            progressBar1.Visible = cmbAlg.SelectedIndex == 0;
        }
        /// <summary>
        /// Uses a new WebClient on each call and decodes the bytes as UTF-8. Any failure returns
        /// "", which the regex then finds no matches in, so the parse ends with no links.
        /// </summary>
        private string LoadSiteContent(string url)
        {
            try
            {
                WebClient client = new WebClient();
                byte[] buf = client.DownloadData(url);
                UTF8Encoding encoding = new UTF8Encoding();
                
                return encoding.GetString(buf);
            }
            catch (Exception) { return ""; }
        }
        /// <summary>
        /// targetUrl is the page the link was found on, q is the link, and html is this thread's
        /// downloaded copy of q. The lock serializes all threads over the one connection, including
        /// the first Open.
        /// </summary>
        private void AddUrls(string targetUrl, string q)
        {
            lock (conn)
            {
                if (conn.State == ConnectionState.Closed)
                    conn.Open();

                SqlCommand cmd = new SqlCommand("ADD_URLS", conn)
                {
                    CommandType = CommandType.StoredProcedure,
                    Parameters = { new SqlParameter("@URL_STRING", q),
                                new SqlParameter("@WEB_PAGE", html),
                                new SqlParameter("@TARGET_URL",targetUrl)
                            }
                };
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Returns false for a URL seen before; for example, a second call with the same URL queues
        /// nothing.
        /// </summary>
        private bool EnqueueURLs(string url)
        {
            if (visitedURLS.ContainsKey(url))
                return false;
            queURLs.Enqueue(url);
            visitedURLS.Add(url, url);
            return true;
        }

        /// <summary>
        /// Stores each queued URL and then parses it. The nested Parser calls SaveAllDataDB again
        /// on the same queue, so deeper calls drain URLs queued by outer ones. A failed download or
        /// insert is swallowed, and the loop moves to the next URL.
        /// </summary>
        private void SaveAllDataDB(string targetUrl)
        {
            string q;
            while (queURLs.Count > 0)
            {
                try
                {
                     q = (string)queURLs.Dequeue();
                     // Downloads into this thread's html field, which AddUrls then reads, so the
                     // download must come before the insert.
                     html = webClient.DownloadData(q);        //     Στον Πελάτη τον ρωτάμε για τα περιεχόμενα της ιστοσελίδας να αποθηκεύσουμε
                     AddUrls(targetUrl, q);           //     Προσθήκη των URL στη ΒΔ
                     // A link back to the page whose links are being saved is stored but not
                     // parsed again.
                     if (q == targetUrl)
                         continue;
                    
                     Parser(LoadSiteContent(q), new Uri(q));
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Runs on the worker thread, so the bar is set up through Invoke while ReportProgress
        /// handles updates. After all matches it saves the queue, which recurses into further
        /// pages.
        /// </summary>
        private void Parser(string html_content, Uri uri)
        {
            try
            {
                // Matches an attribute name, optional spaces around '=', and a quoted value with
                // no quote, '#' or '>' inside, so a value holding '#' does not match at all.
                string current, pattern = (@"(href|HREF|src|SRC)[ ]*=[ ]*[""'][^""'#>]+[""']");
                Uri myUrl;

                Regex regex = new Regex(pattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
                MatchCollection matches = regex.Matches(html_content);

                Invoke((Action)(() =>
                {
                    progressBar1.Value = 0;
                    progressBar1.Maximum = matches.Count;
                }));
                // Reset for each page, so the bar restarts whenever a new page is parsed.
                currIndex = 0;
                foreach (Match match in matches)
                {
                    if (isCanceled)
                        break;

                    // For href = "page.html", the text after '=' is  "page.html", and trimming
                    // quotes and spaces leaves page.html.
                    current = match.Value.Substring(match.Value.IndexOf('=') + 1).
                                     Trim(new char[] { '"', '\'', '#', ' ', '>' });
                    currIndex++;
                    if (current.IndexOf("..") != -1 || !current.StartsWith("http://") || current.StartsWith("https://"))
                    // handle special case
                    {
                        if (Uri.TryCreate(current, UriKind.RelativeOrAbsolute, out myUrl))
                        {
                            current = new Uri(uri, myUrl).AbsoluteUri;
                            if (!current.StartsWith("http://") && !current.StartsWith("https://") &&
                                            !Regex.IsMatch(current, "^(http|https):"))
                                current = "http://" + current;
                            // A duplicate skips the progress report for that match.
                            if (!EnqueueURLs(current))
                                continue;
                        }
                    }
                    backWorker.ReportProgress(currIndex);
                }
                SaveAllDataDB(uri.ToString());
            }
            catch (Exception) { }
        }

        // Αντιγραφή URL στην Ουρά του Παραγωγού-Καταναλωτή
        private bool _EnqueueURLs(string url, int mode)
        {
            // Modes 1 to 3 reject a URL already seen. Mode 4 still queues repeats, so a URL found
            // three times is queued three times for the count in _SaveAllDataDB.
            if (!_visitedURL.TryAdd(url, url) && mode <=3)
                return false;
            _queueURLs.Add(url);
            return true;
        }
        // Μέθοδος για τον αλγόριθμο Παραγωγού-Καταναλωτή
        private void _Parser(string html_content, Uri uri, int iMode)
        {
            try
            {
                Regex regex = new Regex(@"(href|HREF|src|SRC)[ ]*=[ ]*[""'][^""'#>]+[""']", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                Match[] matches = regex.Matches(html_content).Cast<Match>().ToArray();


                // iMode = 1 Tasks, 2 = PLINQ, 3 = Παραγωγός - Καταναλωτής, 4 = Map/Reduce PLINQ

                if (iMode == 1 || iMode == 2 || iMode == 4) 
                {
                    // Passing the token means a run cancelled before the task starts never runs
                    // it; the check inside throws if cancellation came later.
                    Task.Factory.StartNew(() =>
                    {
                        if (token.IsCancellationRequested)
                            token.ThrowIfCancellationRequested();
                        Parallel.ForEach(matches, (match, loopState) =>
                        {
                            if (isCanceled)
                                loopState.Break();

                           string current = match.Value.Substring(match.Value.IndexOf('=') + 1).
                                            Trim(new char[] { '"', '\'', '#', ' ', '>' });

                            // handle special case
                            if (current.IndexOf("..") != -1 || !current.StartsWith("http://") || current.StartsWith("https://") )
                            {
                                if (Uri.TryCreate(current, UriKind.RelativeOrAbsolute, out Uri myUrl))
                                {
                                    current = new Uri(uri, myUrl).AbsoluteUri;
                                    if (!current.StartsWith("http://") && !current.StartsWith("https://") &&
                                            !Regex.IsMatch(current, "^(http|https):"))
                                        current = "http://" + current;
                                    _EnqueueURLs(current, iMode);
                                }
                            }
                        });
                        // Saving starts only after every match of this page has been queued.
                        _SaveAllDataDB(uri.ToString(), iMode);
                    } , tokenSource.Token);
                }
                else if (iMode == 3)
                {

                    var tasks = new Task[3];
                    for (int i = 0; i < 3; i++)
                    {
                        tasks[i] = Task.Factory.StartNew( () =>
                        {
                            if (token.IsCancellationRequested)
                                token.ThrowIfCancellationRequested();

                            Parallel.ForEach(matches, (match, loopState) =>  // Για κάθε Match τσεκάρουμε αν είναι καταχωρημένο το URL στο Dictionary
                            {
                                if (isCanceled)
                                    loopState.Break();
                                
                                string current = match.Value.Substring(match.Value.IndexOf('=') + 1).
                                                Trim(new char[] { '"', '\'', '#', ' ', '>' });

                                if (current.IndexOf("..") != -1 || current.StartsWith("http://") || current.StartsWith("https://") ) // handle special case
                                {
                                    if (Uri.TryCreate(current, UriKind.RelativeOrAbsolute, out Uri myUrl))
                                    {
                                        current = new Uri(uri, myUrl).AbsoluteUri;
                                        if (!Regex.IsMatch(current, "^(http|https):"))
                                            current = "http://" + current;
                                        _EnqueueURLs(current, iMode); // Αντιγραφή URL στο Dictionary 
                                    }
                                }
                            });
                                                    
                        }, token);
                    }
                    // Thread to start Consumer
                    Task.Factory.StartNew( () =>
                    {
                        // Calls _SaveAllDataDB over and over until its own producers have ended and
                        // the queue is empty.
                        while (!tasks.All(t => t.IsCompleted) || _queueURLs.Count > 0) { _SaveAllDataDB(uri.ToString(), iMode); }     // Κύρια να τελειώσει ο παραγωγός
                       
                    } );
                }
            }
            catch (Exception) { MessageBox.Show("Error Parsing page", "Error", MessageBoxButtons.OKCancel); }
        }
 
        /// <summary>
        /// Each mode downloads, stores and reparses queued URLs, and each reparse calls _Parser
        /// again. Errors are caught once for the whole call, so one failure ends the remaining work
        /// of that call.
        /// </summary>
        private void _SaveAllDataDB(string targetUrl, int Mode)
        {
            try
            {
           
                if (Mode == 1)
                {
                    // The localInit gives each worker thread its own WebClient, which is passed
                    // from one iteration to the next.
                    Parallel.ForEach(_queueURLs, () => new WebClient(), (string q, ParallelLoopState loopstate, WebClient webClient) =>
                    {
                        // TryUpdate succeeds only while the stored value still equals the URL: the
                        // first thread changes it to "" and later ones see "" and skip.
                        if (!_visitedURL.TryUpdate(q, "", q))
                            return webClient;
                        html = webClient.DownloadData(q);
                        AddUrls(targetUrl, q);
                        // Removes one item, the oldest, from the queue, so the count that the mode
                        // 3 consumer waits on shrinks.
                        _queueURLs.TryTake(out _);
                        if (q != targetUrl)
                            _Parser(LoadSiteContent(q), new Uri(q), Mode);
                        return webClient;
                    }, (webClient) => { });
                }
                else if ( Mode == 2 || Mode == 3 )
                {
                    // One WebClient per PLINQ worker thread, created on first use there.
                    ThreadLocal<WebClient> webClient = new ThreadLocal<WebClient>(() => new WebClient());
                    // Only URLs that begin with http: or https: are downloaded in these modes.
                    _queueURLs.AsParallel().Where(q => Regex.IsMatch(q, "^(http|https):")).
                        ForAll(q =>
                        {
                            if (!_visitedURL.TryUpdate(q, "", q))
                                return;
                            html = webClient.Value.DownloadData(q);  //     Στον Πελάτη τον ρωτάμε για τα περιεχόμενα της ιστοσελίδας να αποθηκεύσουμε
                            AddUrls(targetUrl, q);           //     Προσθήκη των URL στη ΒΔ
                            _queueURLs.TryTake(out _);
                            if (q != targetUrl)
                                _Parser(LoadSiteContent(q), new Uri(q), Mode);
                        });
                }
                else if (Mode == 4)
                {
                    // Reducing Phase = count Occurrences of each web page in hashtable
                    map = _queueURLs.AsParallel().ToLookup(p => p /* select web page */, k => 1 /*item value data*/);

                    // Keeps URLs queued more than once: one queued three times gives Count 3 and
                    // is kept, while one queued once is dropped.
                    var result = map.AsParallel().
                                     Where(urlMap => urlMap.Count() > 1).
                                     Select(urlMap => new
                                     {
                                         URLs = urlMap.Key,
                                         Count = urlMap.Count()
                                     });

                    foreach (var item in result) // For each web page counting its occurrences
                    {                           // store to Database
                        // The same claim as the other modes, so a URL is stored once even when
                        // several groups or calls reach it.
                        if (!_visitedURL.TryUpdate(item.URLs, "", item.URLs))
                            continue;
                        WebClient webClient = new WebClient();
                        html = webClient.DownloadData(item.URLs);
                        AddUrls(targetUrl, item.URLs);
                        if (item.URLs != targetUrl)
                            _Parser(LoadSiteContent(item.URLs), new Uri(item.URLs), Mode);// check also if it contains further pages
                    }
                }
            }
            catch (Exception) { MessageBox.Show("Error at Save data to Database", "Error", MessageBoxButtons.OKCancel); }

        }

        /// <summary>
        /// Disposes the components container, which holds designer-created components, before the
        /// base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// The combo item order fixes the mode numbers: 0 Serial, 1 Tasks, 2 PLINQ, 3 Producer
        /// Consumer, 4 Map/Reduce.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ufCrawler));
            this.label1 = new System.Windows.Forms.Label();
            this.urlEdit = new System.Windows.Forms.TextBox();
            this.btnCrawl = new System.Windows.Forms.Button();
            this.btnExit = new System.Windows.Forms.Button();
            this.btnStop = new System.Windows.Forms.Button();
            this.backWorker = new System.ComponentModel.BackgroundWorker();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.label2 = new System.Windows.Forms.Label();
            this.cmbAlg = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(6, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(56, 17);
            this.label1.TabIndex = 8;
            this.label1.Text = "Start URL";
            // 
            // urlEdit
            // 
            this.urlEdit.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.urlEdit.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.AllUrl;
            this.urlEdit.Location = new System.Drawing.Point(68, 12);
            this.urlEdit.Name = "urlEdit";
            this.urlEdit.Size = new System.Drawing.Size(349, 20);
            this.urlEdit.TabIndex = 9;
            this.urlEdit.Text = "http://www.in.gr";
            // 
            // btnCrawl
            // 
            this.btnCrawl.Location = new System.Drawing.Point(424, 10);
            this.btnCrawl.Name = "btnCrawl";
            this.btnCrawl.Size = new System.Drawing.Size(89, 24);
            this.btnCrawl.TabIndex = 10;
            this.btnCrawl.Text = "Crawl";
            this.btnCrawl.UseVisualStyleBackColor = true;
            this.btnCrawl.Click += new System.EventHandler(this.btnCrawl_Click);
            // 
            // btnExit
            // 
            this.btnExit.Location = new System.Drawing.Point(424, 67);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(89, 30);
            this.btnExit.TabIndex = 12;
            this.btnExit.Text = "Exit";
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // btnStop
            // 
            this.btnStop.Location = new System.Drawing.Point(424, 37);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(89, 24);
            this.btnStop.TabIndex = 13;
            this.btnStop.Text = "Stop";
            this.btnStop.UseVisualStyleBackColor = true;
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // backWorker
            // 
            this.backWorker.WorkerReportsProgress = true;
            this.backWorker.WorkerSupportsCancellation = true;
            this.backWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backWorker_DoWork);
            this.backWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backWorker_ProgressChanged);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(68, 74);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(349, 23);
            this.progressBar1.TabIndex = 15;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(65, 37);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(70, 13);
            this.label2.TabIndex = 16;
            this.label2.Text = "Αλγόριθμος :";
            // 
            // cmbAlg
            // 
            this.cmbAlg.FormattingEnabled = true;
            this.cmbAlg.Items.AddRange(new object[] {
            "Serial",
            "Parallel With Tasks",
            "PLINQ",
            "Producer Consumer",
            "Map/Reduce"});
            this.cmbAlg.Location = new System.Drawing.Point(131, 34);
            this.cmbAlg.Name = "cmbAlg";
            this.cmbAlg.Size = new System.Drawing.Size(110, 21);
            this.cmbAlg.TabIndex = 17;
            this.cmbAlg.SelectedIndexChanged += new System.EventHandler(this.cmbAlg_SelectedIndexChanged);
            // 
            // ufCrawler
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(518, 109);
            this.Controls.Add(this.cmbAlg);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.btnExit);
            this.Controls.Add(this.btnCrawl);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.urlEdit);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "ufCrawler";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "PCrawler";
            this.Load += new System.EventHandler(this.ufCrawler_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
