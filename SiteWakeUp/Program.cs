/*
 * Walks every web in every site collection of each web application in the local farm's web
 * service, requests each web's URL over HTTP and prints a line per web. Main drives the nested
 * loops, and GetWebPage makes one request and returns either the response body or the exception
 * text, so one failing web does not stop the run.
 */
using System;
using System.IO;
using System.Net;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace SiteWakeUp
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            SPFarm farm = SPFarm.Local;
            SPWebService webService = farm.Services.GetValue<SPWebService>("");

            foreach (SPWebApplication webApplication in webService.WebApplications)
            {
                foreach (SPSite site in webApplication.Sites)
                {
                    // SPSite objects handed out by the collection are disposed here by the caller,
                    // and the same holds for each SPWeb below.
                    using (site)
                    {
                        foreach (SPWeb web in site.AllWebs)
                        {
                            using (web)
                            {
                                // The returned body is ignored, and since failures come back as
                                // text, the message below prints even when the request failed.
                                GetWebPage(web.Url);
                                Console.WriteLine(web.Url.ToString() + " is waked up ");
                            }
                        }
                    }
                }
            }
        }

        public static string GetWebPage(string URL)
        {
            WebRequest request = WebRequest.Create(URL);
            // With no proxy, the request goes straight to the site's own URL.
            request.Proxy = null;
            // Sends the Windows credentials of the account running the program.
            request.Credentials = CredentialCache.DefaultCredentials;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    Stream responseStream = response.GetResponseStream();
                    StreamReader reader = new StreamReader(responseStream);
                    string content = reader.ReadToEnd();
                    reader.Close();
                    responseStream.Close();
                    response.Close();
                    return content;
                }
            }
            catch (Exception ex)
            {
                // An error status carries its response in the exception; closing it frees the connection.
                (ex as WebException)?.Response?.Close();
                return ex.ToString();
            }
        }
    }
}
