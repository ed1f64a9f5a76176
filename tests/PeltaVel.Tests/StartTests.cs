/*
 * Smoke tests for the host: the home page renders through the shared layout with its navigation
 * and modals, and each controller in the app and viewer assemblies can be built from the service
 * container.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace PeltaVel.Tests;

[Collection("app")]
public class StartTests(AppFactory factory)
{
    [Fact]
    public async Task HomePageIsServedThroughTheLayout()
    {
        var html = await factory.CreateClient().GetStringAsync("/");

        Assert.Contains("<nav", html);
        Assert.Contains("href=\"/Schema\"", html);
        Assert.Contains("id=\"splashModal\"", html);
        Assert.Contains("id=\"authorizeModal\"", html);
    }

    [Fact]
    public void EveryControllerCanBeCreated()
    {
        using var scope = factory.Services.CreateScope();
        var controllers = new[] { typeof(Program).Assembly, typeof(PeltaVel.ReportViewer.Controllers.ReportViewerController).Assembly }
            .SelectMany(a => a.GetTypes())
            .Where(t => typeof(ControllerBase).IsAssignableFrom(t) && !t.IsAbstract)
            .ToList();

        // Counts the concrete controllers across both assemblies, so adding or removing one means
        // changing this number.
        Assert.Equal(17, controllers.Count);
        foreach (var type in controllers)
            Assert.NotNull(ActivatorUtilities.CreateInstance(scope.ServiceProvider, type));
    }
}
