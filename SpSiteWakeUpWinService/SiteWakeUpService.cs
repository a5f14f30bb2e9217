/*
 * Keeps SharePoint sites warm by requesting every web in the local farm's content web applications
 * over HTTP. OnStart queues one pass on a pool thread and enables a timer that repeats the pass
 * each period, and OnStop disables the timer. Each pass walks applications, site collections and
 * webs, fetching each web's URL with the service account's credentials and discarding the body.
 * The shared passLock keeps the start pass and timer passes from overlapping.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace SpSiteWakeUpWinService
{
    class SiteWakeUpService : ServiceBase
    {
        private IContainer components = null;
        private System.Timers.Timer timer1;
        /// <summary>
        /// Held by the pass that runs, so that passes never overlap.
        /// </summary>
        private readonly object passLock = new object();

        public SiteWakeUpService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each SPSite and SPWeb handed out by the collections is disposed by its using block right
        /// after its page is read.
        /// </summary>
        protected void WakeUpSpSite()
        {
            SPFarm farm = SPFarm.Local;
            SPWebService contentService = farm.Services.GetValue<SPWebService>("");
            foreach (SPWebApplication webApp in contentService.WebApplications)
            {
                foreach (SPSite site in webApp.Sites)
                {
                    using (site)
                    {
                        foreach (SPWeb  item in site.AllWebs)
                        {
                            using (item)
                            {
                                OpenSiteAndRead(item.Url);
                            }
                        }
                    }
                }
            }

        }


        /// <summary>
        /// Returns the page body, or the exception text when the request fails, so one broken web
        /// never ends the pass; WakeUpSpSite ignores the result.
        /// </summary>
        public static string OpenSiteAndRead(String URL)
        {
            WebRequest req = WebRequest.Create(URL);
            req.Proxy = null;                            // Don't use a proxy server.
            req.Credentials = CredentialCache.DefaultCredentials;        // Using the default credentials.
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    Stream respStream = resp.GetResponseStream();
                    StreamReader reader = new StreamReader(respStream);
                    string content = reader.ReadToEnd();
                    reader.Close();
                    respStream.Close();
                    resp.Close();
                    return content;
                }
            }
            catch (System.Exception ex)
            {
                // An error status carries its response in the exception; closing it frees the connection.
                (ex as WebException)?.Response?.Close();
                return ex.ToString();
            }
        }
 
        protected override void OnStart(string[] args)
        {
            EventLog.WriteEntry("SP Site Wake Up Started.");
            // The first pass runs on a pool thread, so that start returns at once.
            ThreadPool.QueueUserWorkItem(state => { lock (passLock) WakeUpSpSite(); });
            // Enabled after the first pass is queued; with the 1200000 ms interval the first timed
            // pass comes 20 minutes after start.
            timer1.Enabled = true;
        }

        protected override void OnStop()
        {
            EventLog.WriteEntry("SP Site Wake Up Stoped.");
            // Stops further periods only; a pass already running keeps going.
            timer1.Enabled = false;
        }

        /// <summary>
        /// Called on a pool thread each time the interval elapses.
        /// </summary>
        private void timer1_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A period that comes while the last pass still runs is skipped, so passes never pile up.
            if (!Monitor.TryEnter(passLock))
                return;
            try
            {
                EventLog.WriteEntry("SP Site Wake Up Stard period.");
                WakeUpSpSite();
            }
            finally
            {
                Monitor.Exit(passLock);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// AutoLog is off, so the start and stop entries come only from the explicit WriteEntry
        /// calls.
        /// </summary>
        private void InitializeComponent()
        {
            this.timer1 = new System.Timers.Timer();
            ((ISupportInitialize)(this.timer1)).BeginInit();
            // 
            // timer1
            // 
            this.timer1.Interval = 1200000D;
            this.timer1.Elapsed += new ElapsedEventHandler(this.timer1_Elapsed);
            // 
            // SiteWakeUpService
            // 
            this.AutoLog = false;
            this.ServiceName = "SpSiteWakeUp";
            ((ISupportInitialize)(this.timer1)).EndInit();
        }

    }
}
