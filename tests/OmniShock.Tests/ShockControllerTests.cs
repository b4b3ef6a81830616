/*
 * Tests ShockController.SendAsync against a local server from Game.Serve, which records each
 * request it receives. The tests check the request each provider gets, the intensity cap, and the
 * Sent, Busy, NotConfigured and Rejected outcomes, plus cancellation.
 */
using OmniShock.Core;

namespace OmniShock.Tests;

public sealed class ShockControllerTests
{
    private readonly List<string> _requests = [];

    [Fact]
    public async Task EachProviderGetsItsRequestWithTheCappedIntensity()
    {
        var (server, url) = Game.Serve(_requests);
        using var controller = new ShockController();
        // PiShock gets 400 and OpenShock gets 50. They arrive as 100 and 40, held by the limits
        // passed in and by the 100 ceiling. The agent text with quotes and the shocker ID with a
        // space arrive unchanged.
        Assert.Equal(ShockOutcome.Sent, await controller.SendAsync(new(ShockProvider.PiShock, url + "/", "KEY", "1 2"), 400, 700, "Agent \"A\"", 250, 0, false, default));
        Assert.Equal(ShockOutcome.Sent, await controller.SendAsync(new(ShockProvider.OpenShock, url, "KEY", "abc"), 50, 300, "OmniShock", 40, 0, false, default));
        server.Close();
        Assert.Equal(["PiShock shocker=1 2 Shock intensity=100 duration=700ms agent=Agent \"A\"",
            "OpenShock shocker=abc Shock intensity=40 duration=300ms agent=OmniShock"], _requests);
    }

    [Fact]
    public async Task DropsBusyAndUnconfiguredRequestsAndReportsRejection()
    {
        var (server, url) = Game.Serve(_requests);
        using var controller = new ShockController();
        var connection = new ShockConnection(ShockProvider.PiShock, url, "KEY", "1");
        // The first send is not awaited, so a second send on the same controller while it runs
        // returns Busy. A whitespace key gives NotConfigured, a wrong key gives Rejected, and a
        // cancelled token throws. Only the first request is recorded.
        var first = controller.SendAsync(connection, 10, 500, "OmniShock", 25, 0, false, default);
        Assert.Equal(ShockOutcome.Busy, await controller.SendAsync(connection, 10, 500, "OmniShock", 25, 0, false, default));
        Assert.Equal(ShockOutcome.Sent, await first);
        Assert.Equal(ShockOutcome.NotConfigured, await controller.SendAsync(new(ShockProvider.PiShock, url, " ", "1"), 10, 500, "OmniShock", 25, 0, false, default));
        Assert.Equal(ShockOutcome.Rejected, await controller.SendAsync(new(ShockProvider.OpenShock, url, "WRONG", "1"), 10, 500, "OmniShock", 25, 0, false, default));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => controller.SendAsync(connection, 10, 500, "OmniShock", 25, 0, false, new CancellationToken(true)));
        server.Close();
        Assert.Single(_requests);
    }
}
