using Backend;
using Ralvelia.Config;

namespace Ralvelia.Tests;

/// <summary>
/// Starts the backend stand-in and points the program's base URLs at it. Tests that use it share
/// AppConfig's static URLs, so they run in one collection, one at a time.
/// </summary>
public abstract class BackendTest : IDisposable
{
    protected readonly BackendStandIn Server = new();

    protected BackendTest()
    {
        AppConfig.ServerBaseUrl = Server.BaseUrl;
        AppConfig.ServerC2BaseUrl = Server.BaseUrl;
        AppConfig.FirebaseDatabaseUrl = Server.BaseUrl;
    }

    public virtual void Dispose() => Server.Dispose();
}

[CollectionDefinition("backend", DisableParallelization = true)]
public class BackendCollection { }
