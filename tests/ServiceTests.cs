/*
 * Integration tests for OtmService run under mono-service, for the tray form that watches it, and
 * for the service's named pipe. Helpers reaches the form's private members by reflection, finds
 * processes through /proc, and wraps pipe exchanges so that a missing reply becomes null. Every
 * fixture stops the service before its tests, and the process id in the lock file tells one start
 * from the next.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ValnoZa.Communication;
using ValnoZa.General;
using Xunit;

public static class Helpers
{
    public const string ServiceName = "OtmService";
    /// <summary>
    /// mono-service writes the service's process id here. Tests compare it before and after a
    /// restart to see a new process.
    /// </summary>
    public static readonly string LockFile = Path.GetTempPath() + "OtmService.lock";

    static Helpers()
    {
        // What the README's start commands set: the client program lies under bin/.
        Environment.SetEnvironmentVariable("ProgramFiles(x86)", AppDomain.CurrentDomain.BaseDirectory);
        // Lets Mono map Windows-style paths, with backslashes and any letter case, onto the file
        // system.
        Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
    }

    public static void StopService()
    {
        // Fixtures call this before anything has started, so it is expected to succeed when the
        // service is already stopped.
        Assert.True(WindowsServices.StopService(ServiceName, 10000));
    }

    public static object Call(object target, string method, params object[] args)
    {
        // A name that matches no non-public instance method makes GetMethod return null, so the
        // call throws.
        return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
    }

    public static object Field(object target, string field)
    {
        return target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
    }

    public static bool ClientProgramRunning()
    {
        // Searches every process folder's command line. Entries that end during the scan or have
        // no readable cmdline are skipped.
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            try
            {
                if (File.ReadAllText(dir + "/cmdline").Contains("OtmWinClient.exe"))
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
        }
        return false;
    }

    public static BlockingCollection<string> Connect(NamedPipeClient client)
    {
        var replies = new BlockingCollection<string>();
        // Subscribed before connecting, so a reply sent right after the connect is not lost.
        client.OnReceive += replies.Add;
        client.Connect(2000);
        return replies;
    }

    // The pipe listens again only after the service has seen the client leave.
    public static void Leave(NamedPipeClient client)
    {
        client.Close();
        Thread.Sleep(500);
    }

    public static string Ask(NamedPipeClient client, BlockingCollection<string> replies, string message)
    {
        string reply;
        client.Send(message);
        // Null when nothing arrives within a second, which the no-reply test relies on.
        return replies.TryTake(out reply, 1000) ? reply : null;
    }
}

public class ServiceControlTests : IDisposable
{
    /// <summary>
    /// Stopping in both the constructor and Dispose lets each test start and end with no service
    /// running.
    /// </summary>
    public ServiceControlTests() { Helpers.StopService(); }
    public void Dispose() { Helpers.StopService(); }

    [Fact]
    public void StartAndStopRunTheServiceAndItsClientProgram()
    {
        Assert.True(WindowsServices.StartService(Helpers.ServiceName, 10000));
        Assert.True(WindowsServices.CheckServiceIsRunning(Helpers.ServiceName));
        // Starting the service is expected to launch the client program, and stopping it to end
        // that program.
        Assert.True(Helpers.ClientProgramRunning());

        Assert.True(WindowsServices.StopService(Helpers.ServiceName, 10000));
        Assert.False(WindowsServices.CheckServiceIsRunning(Helpers.ServiceName));
        Assert.False(Helpers.ClientProgramRunning());
    }

    [Fact]
    public void RestartRunsTheServiceAgain()
    {
        Assert.True(WindowsServices.StartService(Helpers.ServiceName, 10000));
        string firstProcess = File.ReadAllText(Helpers.LockFile);
        Assert.True(WindowsServices.RestartService(Helpers.ServiceName, 10000));
        // A restart means a new mono-service process, so the lock file holds another id.
        Assert.NotEqual(firstProcess, File.ReadAllText(Helpers.LockFile));
    }

    [Fact]
    public void StartServiceGivesFalseForAServiceWithNoProgram()
    {
        // No program by this name lies beside the tests, so the start fails.
        Assert.False(WindowsServices.StartService("NoSuchService", 1000));
    }
}

public class TrayTests : IDisposable
{
    private OtmServiceApplication.OtmServiceApplication m_form;

    public TrayTests()
    {
        Helpers.StopService();
        m_form = new OtmServiceApplication.OtmServiceApplication();
    }

    public void Dispose()
    {
        m_form.Dispose();
        Helpers.StopService();
    }

    private void Poll()
    {
        // Runs one tick of the polling timer at once, with no sender.
        Helpers.Call(m_form, "timer_PollService_Tick", null, EventArgs.Empty);
    }

    private bool[] MenuEnabled()
    {
        Menu.MenuItemCollection items = ((ContextMenu)Helpers.Field(m_form, "m_trayMenu")).MenuItems;
        return new[] { items[0].Enabled, items[1].Enabled, items[2].Enabled };
    }

    [Fact]
    public void PollShowsTheServiceStateInTheMenu()
    {
        Poll();
        // When stopped, only the first menu item is enabled; when running, all three flip.
        Assert.Equal(new[] { true, false, false }, MenuEnabled());
        WindowsServices.StartService(Helpers.ServiceName, 10000);
        Poll();
        Assert.Equal(new[] { false, true, true }, MenuEnabled());
    }

    [Fact]
    public void PollFillsTheVersionsOverThePipe()
    {
        Poll();
        Assert.Equal("Unknown", Helpers.Field(m_form, "m_appVersion"));
        WindowsServices.StartService(Helpers.ServiceName, 10000);
        // The versions come over the pipe some time after the start, so polling repeats up to
        // fifty times, a tenth of a second apart.
        for (int i = 0; i < 50 && "Unknown".Equals(Helpers.Field(m_form, "m_otmVersion")); i++)
        {
            Poll();
            Thread.Sleep(100);
        }
        Assert.Equal("1.03.1603", Helpers.Field(m_form, "m_appVersion"));
        Assert.Equal("1.50.1618", Helpers.Field(m_form, "m_otmVersion"));
    }

    [Fact]
    public void TimeTriggeredRestartRestartsTheService()
    {
        WindowsServices.StartService(Helpers.ServiceName, 10000);
        string firstProcess = File.ReadAllText(Helpers.LockFile);
        // Expected to return only once the restart is done, as the lock file and the menu are
        // checked straight after.
        Helpers.Call(m_form, "TimeTriggeredRestart");
        Assert.NotEqual(firstProcess, File.ReadAllText(Helpers.LockFile));
        Assert.Equal(new[] { false, true, true }, MenuEnabled());
    }
}

/// <summary>
/// One RunningService serves all three tests of this class.
/// </summary>
public class ServicePipeTests : IClassFixture<ServicePipeTests.RunningService>
{
    // OtmService driven as mono-service drives it: OnStart, then OnStop at the end.
    public class RunningService : IDisposable
    {
        private global::OtmService.OtmService m_service = new global::OtmService.OtmService();
        /// <summary>
        /// Any mono-service instance is stopped first, since it would hold the same pipe name.
        /// </summary>
        public RunningService() { Helpers.StopService(); Helpers.Call(m_service, "OnStart", new object[] { new string[0] }); }
        public void Dispose() { Helpers.Call(m_service, "OnStop"); }
    }

    [Fact]
    public void ServiceAnswersTheVersionRequests()
    {
        var client = new NamedPipeClient("CalbeRoNetworksService");
        var replies = Helpers.Connect(client);
        Assert.Equal("AppVersion=1.03.1603", Helpers.Ask(client, replies, "GetAppVersion"));
        Assert.Equal("OtmVersion=1.50.1618", Helpers.Ask(client, replies, "GetOtmVersion"));
        Helpers.Leave(client);
    }

    [Fact]
    public void ServiceGivesNoReplyToAnyOtherMessage()
    {
        var client = new NamedPipeClient("CalbeRoNetworksService");
        var replies = Helpers.Connect(client);
        // Requests are matched with their exact letter case.
        Assert.Null(Helpers.Ask(client, replies, "getappversion"));
        Helpers.Leave(client);
    }

    [Fact]
    public void ServiceServesTheNextClientAfterOneLeaves()
    {
        var first = new NamedPipeClient("CalbeRoNetworksService");
        Assert.NotNull(Helpers.Ask(first, Helpers.Connect(first), "GetAppVersion"));
        // Leave waits for the service to listen again, which the second client needs.
        Helpers.Leave(first);
        var second = new NamedPipeClient("CalbeRoNetworksService");
        Assert.Equal("AppVersion=1.03.1603", Helpers.Ask(second, Helpers.Connect(second), "GetAppVersion"));
        Helpers.Leave(second);
    }
}
