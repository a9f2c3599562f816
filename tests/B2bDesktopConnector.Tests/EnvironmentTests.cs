using brarilia.B2bDesktopConnector.Configuration;
using brarilia.B2bDesktopConnector.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace brarilia.B2bDesktopConnector.Tests;

public class EnvironmentTests
{
    private static DesktopEnvironmentContext CreateContext(string deploymentType)
    {
        // The shipped appsettings.json, bound from the section that Program binds.
        var options = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .Build()
            .GetSection("BrariLia")
            .Get<BrariLiaDesktopOptions>()!;
        options.DeploymentType = deploymentType;
        return new DesktopEnvironmentContext(Options.Create(options));
    }

    [Fact]
    public void Test_deployment_selects_the_key_asked_for_and_production_stays_pinned()
    {
        var test = CreateContext("Test");
        Assert.Equal("localhost", test.GetCurrent().Key);
        test.SetSelectedEnvironment("production");
        Assert.Equal("production", test.GetCurrent().Key);
        var unknown = Assert.Throws<InvalidOperationException>(() => test.SetSelectedEnvironment("nada"));
        Assert.Equal("Ambiente 'nada' não encontrado.", unknown.Message);

        var production = CreateContext("Production");
        production.SetSelectedEnvironment("localhost");
        Assert.Equal("production", production.GetCurrent().Key);
    }
}
