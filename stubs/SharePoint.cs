// A plain stand-in for SharePoint's server object model, which works only inside a Windows farm.
// It holds just the members that the two programs call, and reads the farm from the XML file
// whose path is in the environment variable SPFARM:
// <Farm><WebApplication><Site><Web Url="..." /></Site></WebApplication></Farm>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        /// <summary>
        /// The farm in the SPFARM file, read anew at each call; null when SPFARM is unset, as on a
        /// server that has joined no farm.
        /// </summary>
        public static SPFarm Local
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("SPFARM");
                if (path == null)
                    return null;
                return new SPFarm { Services = new SPServiceCollection(new SPWebService(XDocument.Load(path).Root)) };
            }
        }

        public SPServiceCollection Services { get; private set; }
    }

    public class SPServiceCollection
    {
        private readonly SPWebService webService;

        internal SPServiceCollection(SPWebService webService)
        {
            this.webService = webService;
        }

        // The farm file holds one web service, the default one that the name "" asks for.
        public T GetValue<T>(string name) where T : class
        {
            return webService as T;
        }
    }

    public class SPWebService
    {
        internal SPWebService(XElement farm)
        {
            WebApplications = farm.Elements("WebApplication").Select(e => new SPWebApplication(e)).ToList();
        }

        public List<SPWebApplication> WebApplications { get; private set; }
    }

    public class SPWebApplication
    {
        internal SPWebApplication(XElement webApplication)
        {
            Sites = webApplication.Elements("Site").Select(e => new SPSite(e)).ToList();
        }

        public List<SPSite> Sites { get; private set; }
    }
}

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        internal SPSite(XElement site)
        {
            AllWebs = site.Elements("Web").Select(e => new SPWeb((string)e.Attribute("Url"))).ToList();
        }

        public List<SPWeb> AllWebs { get; private set; }

        public void Dispose()
        {
        }
    }

    public class SPWeb : IDisposable
    {
        internal SPWeb(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }

        public void Dispose()
        {
        }
    }
}
