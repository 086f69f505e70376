using System.Net;
using System.Runtime.CompilerServices;

namespace Qualarex.Tests;

/// <summary>
/// Every HttpClient of the test process reaches the fixed hosts through this proxy:
/// a closed local port (no server answers) unless a test points it at the stand-in server.
/// </summary>
public sealed class StandInProxy : IWebProxy
{
    public static readonly Uri NoServer = new("http://127.0.0.1:9");
    public static Uri Target { get; set; } = NoServer;

    public ICredentials? Credentials { get; set; }
    public Uri GetProxy(Uri destination) => Target;
    public bool IsBypassed(Uri host) => false;

    [ModuleInitializer]
    internal static void Install() => HttpClient.DefaultProxy = new StandInProxy();
}
