/*
 * Checks that the services registered by `AddApiServices` can be built without a display. Every
 * distinct service type is resolved from a fresh provider; a failure whose exception chain shows a
 * missing WPF or WinForms assembly is skipped, and any other failure is collected and fails the
 * test.
 */
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Ralvelia.DependencyInjection;

namespace Ralvelia.Tests;

/// <summary>What App starts, without a display.</summary>
[Collection("backend")]
public class StartupTests : BackendTest
{
    [Fact]
    public void Every_registered_service_whose_constructor_needs_no_display_resolves()
    {
        // App runs Velopack's start-up hooks before it resolves anything; the update service needs them.
        Velopack.VelopackApp.Build().Run();
        var services = new ServiceCollection();
        ServiceProviderConfiguration.AddApiServices(services);
        var provider = services.BuildServiceProvider();
        var failures = new List<string>();
        var resolved = 0;
        // A type registered more than once is resolved only once.
        foreach (var type in services.Select(d => d.ServiceType).Distinct())
        {
            try
            {
                Assert.NotNull(provider.GetRequiredService(type));
                resolved++;
            }
            catch (Exception ex) when (NeedsDisplay(ex))
            {
            }
            catch (Exception ex)
            {
                failures.Add($"{type.Name}: {ex.GetType().Name} {ex.Message}");
            }
        }
        Assert.Empty(failures);
        // More than 20 services must resolve, so a run that skips nearly everything as
        // display-bound still fails.
        Assert.True(resolved > 20, $"only {resolved} resolved");
    }

    private static bool NeedsDisplay(Exception ex)
    {
        // Walks the inner-exception chain, because a missing assembly usually surfaces wrapped
        // inside a construction error.
        for (var e = ex; e != null; e = e.InnerException)
            if (e is FileNotFoundException f && f.FileName is { } name
                && (name.StartsWith("Presentation") || name.StartsWith("WindowsBase") || name.StartsWith("System.Windows.Forms")))
                return true;
        return false;
    }
}
