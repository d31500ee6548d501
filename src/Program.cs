namespace PCrawler
{
    using System;
    using System.Windows.Forms;
    

    static class Program
    {
        /// <summary>
        /// Είναι το κύριο σημείο εισόδου για την εφαρμογή.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The crawler form starts only after the login dialog returns OK.
            ufLoginForm frmLoginForm = new ufLoginForm();
            if (frmLoginForm.ShowDialog() == DialogResult.OK)
            {
                // The connection string comes from the login form and is passed to the crawler's
                // constructor.
                String _connStr = frmLoginForm.ConnStr; // Κληρονομούμε το Connection String από το Login Form
                Application.Run(new ufCrawler(_connStr));
            }
            else
                Application.Exit();
        }
    }
}
