using System.Net;
using System.Runtime.CompilerServices;

namespace Qualarex.Tests;

/// <summary>
/// Every HttpClient of the test process reaches the fixed hosts through this proxy:
/// a closed local port (no server answers) unless a test points it at the stand-in server.
/// </summary>
public sealed class StandInProxy : IWebProxy
{
    /// <summary>
    /// Nothing listens on this port, so requests fail at once and never reach the real hosts.
    /// </summary>
    public static readonly Uri NoServer = new("http://127.0.0.1:9");
    public static Uri Target { get; set; } = NoServer;

    public ICredentials? Credentials { get; set; }
    public Uri GetProxy(Uri destination) => Target;
    /// <summary>
    /// Nothing is bypassed, not even loopback hosts.
    /// </summary>
    public bool IsBypassed(Uri host) => false;

    /// <summary>
    /// A module initializer runs before any test code, so every HttpClient that uses the default
    /// proxy goes through this one.
    /// </summary>
    [ModuleInitializer]
    internal static void Install() => HttpClient.DefaultProxy = new StandInProxy();
}

/// <summary>
/// The stand-in server from stubs/, started once for the tests that need it, with a copy of its data file that the
/// tests edit; stubs/ first on PATH (wine, xdg-open, PowerShell) and the desktop stand-ins' log in a temporary file.
/// Its certificate is written where tests/Qualarex.Tests/stand-in.runsettings points SSL_CERT_FILE.
/// </summary>
public sealed class StandInServer : IDisposable
{
    public const string CertPath = "/tmp/qualarex-standin-tests/cert.pem";
    public static readonly string Stubs = FindStubs();

    private readonly System.Diagnostics.Process _process;
    private readonly System.Text.StringBuilder _log = new();
    public string Folder { get; } = Directory.CreateTempSubdirectory("qualarex-standin-").FullName;
    public string DataPath => Path.Combine(Folder, "standin.json");
    public string DesktopLog => Path.Combine(Folder, "desktop.log");
    public Uri Proxy { get; }

    public StandInServer()
    {
        Reset();
        // Stubs go first on PATH so they shadow any real wine, xdg-open or PowerShell.
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("QUALAREX_STUB_LOG", DesktopLog);
        // Config writes go to the temporary folder instead of the user's own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Folder, "config")).FullName);
        var start = new System.Diagnostics.ProcessStartInfo("python3") { RedirectStandardOutput = true };
        // With port 0 the OS picks a free port. The server prints it as the second word of its
        // first output line.
        foreach (var arg in new[] { Path.Combine(Stubs, "standin.py"), "--port", "0", "--data", DataPath, "--cert", CertPath, "--state", Folder })
            start.ArgumentList.Add(arg);
        _process = System.Diagnostics.Process.Start(start)!;
        var first = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("the stand-in did not start");
        Proxy = new Uri("http://127.0.0.1:" + first.Split(' ')[1]);
        // Stdout is drained continuously so a full pipe cannot block the server. The lock is
        // shared with Log.
        new Thread(() =>
        {
            while (_process.StandardOutput.ReadLine() is { } line)
                lock (_log) _log.AppendLine(line);
        }) { IsBackground = true }.Start();
        StandInProxy.Target = Proxy;
    }

    /// <summary>The stand-in's log so far.</summary>
    public string Log { get { lock (_log) return _log.ToString(); } }

    /// <summary>A fresh copy of stubs/standin.json, with empty update folders of its own; the proxy points here.</summary>
    public void Reset()
    {
        var data = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(Stubs, "standin.json")))!;
        // This points the data file at the update folders that the tests fill.
        data["updates"]!["folder"] = "updates";
        File.WriteAllText(DataPath, data.ToJsonString());
        foreach (var kind in new[] { "launcher", "client" })
        {
            var folder = Path.Combine(Folder, "updates", kind);
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            Directory.CreateDirectory(folder);
        }
        File.WriteAllText(DesktopLog, "");
        ForgetPortalSessions();
        // Proxy is still null during the constructor's first Reset. Later calls restore the target
        // if a test redirected it.
        if (Proxy is not null) StandInProxy.Target = Proxy;
    }

    /// <summary>The portal forgets every session and what it was told, as after its sessions expire.</summary>
    public void ForgetPortalSessions() => File.Delete(Path.Combine(Folder, "portal.json"));

    public void Edit(Action<System.Text.Json.Nodes.JsonNode> change)
    {
        var data = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(DataPath))!;
        change(data);
        File.WriteAllText(DataPath, data.ToJsonString());
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException if the process has already exited, which is
        // ignored.
        try { _process.Kill(); _process.WaitForExit(); } catch (InvalidOperationException) { }
        StandInProxy.Target = StandInProxy.NoServer;
        Directory.Delete(Folder, recursive: true);
    }

    private static string FindStubs()
    {
        // This walks up from the test output folder until it finds the directory holding
        // stubs/standin.py.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "standin.py")))
                return Path.Combine(dir.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/standin.py");
    }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInServer>;
