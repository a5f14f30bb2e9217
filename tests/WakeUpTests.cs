/*
 * Tests the console program SiteWakeUp and the Windows service SpSiteWakeUpWinService against a
 * farm file and a local HTTP listener. The farm file is named by SPFARM, and the listener records
 * every URL it is asked for. Each test builds its own farm with Farm, runs the program through
 * reflection, and compares the recorded requests, console lines or event-log text with the webs in
 * file order. The constructor starts the listener and points the event log at a temporary folder,
 * and Dispose closes and deletes both.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// One class, so that the tests that set SPFARM and the event-log folder never run side by side.
public class WakeUpTests : IDisposable
{
    private readonly HttpListener server = new HttpListener();
    /// <summary>
    /// Full URLs in arrival order; the listener thread writes them and the test thread reads them,
    /// so both take the lock.
    /// </summary>
    private readonly List<string> requested = new List<string>();
    private readonly string root = "http://127.0.0.1:" + FreePort() + "/";
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public WakeUpTests()
    {
        Directory.CreateDirectory(folder);
        // Sends event-log entries to files under folder, which EventLog reads back.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
        server.Prefixes.Add(root);
        server.Start();
        new Thread(() =>
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the server, which ends this thread.
                try { context = server.GetContext(); } catch (Exception) { return; }
                lock (requested) requested.Add(context.Request.Url.ToString());
                // A one-second delay on "slow" paths lets tests see whether the programs wait on a
                // web.
                if (context.Request.Url.AbsolutePath.Contains("slow"))
                    Thread.Sleep(1000);
                // A 404 for "missing" paths gives the console a web whose request fails after
                // connecting.
                context.Response.StatusCode = context.Request.Url.AbsolutePath.Contains("missing") ? 404 : 200;
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        server.Close();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick an unused loopback port, which is released at once for
    /// the caller to use.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Writes the farm file that SPFARM points at and returns its webs' addresses in file order.
    private string[] Farm(string webApplications)
    {
        // For example, 'ROOT/news/' becomes root + "news/", so every web points at this test's
        // listener.
        string xml = "<Farm>" + webApplications.Replace("ROOT/", root) + "</Farm>";
        string path = Path.Combine(folder, "farm.xml");
        File.WriteAllText(path, xml);
        Environment.SetEnvironmentVariable("SPFARM", path);
        // Descendants walks in document order, so the array lists webs across all applications and
        // sites as they appear in the file.
        return XDocument.Parse(xml).Descendants("Web").Select(web => (string)web.Attribute("Url")).ToArray();
    }

    private string[] Requested()
    {
        lock (requested) return requested.ToArray();
    }

    private string[] WaitForRequests(int count)
    {
        // Polls every 100 ms for at most about ten seconds, then returns whatever arrived, even if
        // fewer than count, for the assertions to judge.
        for (int wait = 0; wait < 100 && Requested().Length < count; wait++)
            Thread.Sleep(100);
        return Requested();
    }

    private string[] RunConsole()
    {
        var output = new StringWriter();
        TextWriter standard = Console.Out;
        Console.SetOut(output);
        // Console.Out is restored in finally even if the entry point throws, so later tests print
        // normally.
        try { Assembly.Load("SiteWakeUp").EntryPoint.Invoke(null, new object[] { new string[0] }); }
        finally { Console.SetOut(standard); }
        return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
    }

    private string EventLog()
    {
        // Reads every .log file below the folder, so the assertions do not depend on how the log
        // lays out its files.
        return string.Concat(Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
    }

    private static void Call(ServiceBase service, string method, params object[] args)
    {
        // NonPublic is needed because ServiceBase declares OnStart and OnStop as protected.
        service.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
    }

    private static ServiceBase NewService()
    {
        return (ServiceBase)Activator.CreateInstance(Assembly.Load("SpSiteWakeUpWinService").GetType("SpSiteWakeUpWinService.SiteWakeUpService"));
    }

    [Fact]
    public void ConsoleWakesUpEveryWebInFileOrder()
    {
        string[] webs = Farm("<WebApplication><Site><Web Url='ROOT/'/><Web Url='ROOT/news/'/></Site><Site><Web Url='ROOT/hr/'/></Site></WebApplication>"
            + "<WebApplication><Site><Web Url='ROOT/sales/'/></Site></WebApplication>");

        // Each web gives the line "<url> is waked up ", including the trailing space.
        Assert.Equal(webs.Select(web => web + " is waked up "), RunConsole());
        Assert.Equal(webs, Requested());
    }

    [Fact]
    public void ConsoleGoesOnPastWebsThatFail()
    {
        // Nothing listens on this port, so the request to this web is refused before it reaches
        // any server.
        string refused = "http://127.0.0.1:" + FreePort() + "/";
        string[] webs = Farm("<WebApplication><Site><Web Url='ROOT/missing/'/><Web Url='" + refused + "'/><Web Url='ROOT/after/'/></Site></WebApplication>");

        Assert.Equal(webs.Select(web => web + " is waked up "), RunConsole());
        // The refused web never reaches the listener, yet the console still prints a line for it
        // and goes on to the third web.
        Assert.Equal(new[] { webs[0], webs[2] }, Requested());
    }

    [Fact]
    public void ServiceWakesUpEveryWebAtStartAndLogsStartAndStop()
    {
        string[] webs = Farm("<WebApplication><Site><Web Url='ROOT/slow/'/><Web Url='ROOT/news/'/></Site></WebApplication>"
            + "<WebApplication><Site><Web Url='ROOT/hr/'/></Site></WebApplication>");
        ServiceBase service = NewService();

        var start = Stopwatch.StartNew();
        Call(service, "OnStart", new object[] { new string[0] });
        // The first web is slow, so a start under 1000 ms shows OnStart does not wait for the
        // requests.
        Assert.True(start.ElapsedMilliseconds < 1000, "start waited for a slow web");
        Assert.Equal(webs, WaitForRequests(webs.Length));
        Assert.Contains("SP Site Wake Up Started.", EventLog());

        Call(service, "OnStop");
        Assert.Contains("SP Site Wake Up Stoped.", EventLog());
    }

    [Fact]
    public void ServiceWakesUpEveryWebEachPeriodUntilStopped()
    {
        string[] webs = Farm("<WebApplication><Site><Web Url='ROOT/'/><Web Url='ROOT/slow/'/></Site></WebApplication>");
        ServiceBase service = NewService();
        // Shortening the private timer to 300 ms brings a second pass within the wait.
        var timer = (System.Timers.Timer)service.GetType().GetField("timer1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service);
        timer.Interval = 300;

        Call(service, "OnStart", new object[] { new string[0] });
        string[] passes = WaitForRequests(2 * webs.Length);
        string log = EventLog();
        Call(service, "OnStop");

        Assert.Equal(webs.Concat(webs), passes.Take(2 * webs.Length));
        // Periods that come while a pass still waits on the slow web start no pass of their own.
        Assert.Single(Regex.Matches(log, "SP Site Wake Up Stard period."));
        // Lets any request still in flight land before counting, so only requests after the stop
        // would change the count.
        Thread.Sleep(500);
        int afterStop = Requested().Length;
        Thread.Sleep(1000);
        Assert.Equal(afterStop, Requested().Length);
    }

    [Fact]
    public void InstallerCarriesTheServiceSpSiteWakeUp()
    {
        Type installerType = Assembly.Load("SpSiteWakeUpWinService").GetTypes()
            .Single(type => TypeDescriptor.GetAttributes(type).Contains(RunInstallerAttribute.Yes));
        var installer = (Installer)Activator.CreateInstance(installerType);

        Assert.Equal("SpSiteWakeUp", installer.Installers.OfType<ServiceInstaller>().Single().ServiceName);
        // The service writes its event-log entries under the source that the installer registers.
        Assert.Equal("SpSiteWakeUp", NewService().ServiceName);
    }
}
