/*
 * Checks that the action processor sends each action to the handler registered for its type by
 * assembly scanning, and that a handler's lifetime follows the ActionHandlerLifetime attribute.
 */
using Aras.Mediator;
using Aras.Mediator.Autofac;
using Aras.Server.History;
using Autofac;
using Xunit;

namespace Aras.Tests.Mediator;

public class ActionProcessorTests
{
    [Fact]
    public void ProcessRoutesAnActionToTheServersHandlerForItsType()
    {
        var builder = new ContainerBuilder();
        // Scans the server assembly that holds ApplyParametersToPatternHandler; the pattern's
        // {name} placeholder is replaced by the dictionary value, giving View Spec.
        builder.RegisterActionHandlers(typeof(ApplyParametersToPatternHandler).Assembly);
        using var container = builder.Build();
        using var scope = container.BeginLifetimeScope();

        string comment = scope.Resolve<IActionProcessor>().Process(
            new ApplyParametersToPattern(new Dictionary<string, string> { ["name"] = "Spec" }, "View {name}"));

        Assert.Equal("View Spec", comment);
    }

    [Fact]
    public void MarkedHandlerLivesForItsScopeUnmarkedHandlerIsNewEachTime()
    {
        var builder = new ContainerBuilder();
        // Scans this test assembly, so PingHandler and PongHandler below are the handlers found.
        builder.RegisterActionHandlers(typeof(ActionProcessorTests).Assembly);
        using var container = builder.Build();
        using var scope = container.BeginLifetimeScope();
        var processor = scope.Resolve<IActionProcessor>();
        var ping = new Ping(new List<object>());
        var pong = new Pong(new List<object>());

        processor.Process(ping);
        processor.Process(ping);
        processor.Process(pong);
        processor.Process(pong);

        // Each handler adds itself to the action's list, so the two entries show whether the same
        // instance served both calls in the scope.
        Assert.Same(ping.Handlers[0], ping.Handlers[1]);
        Assert.NotSame(pong.Handlers[0], pong.Handlers[1]);
    }

    internal sealed record Ping(List<object> Handlers) : IAction;

    internal sealed record Pong(List<object> Handlers) : IAction;

    /// <summary>
    /// The attribute keeps one handler per lifetime scope; PongHandler, which lacks it, gets a new
    /// instance for each call.
    /// </summary>
    [ActionHandlerLifetime]
    internal sealed class PingHandler : IActionHandler<Ping>
    {
        public void Invoke(Ping action) => action.Handlers.Add(this);
    }

    internal sealed class PongHandler : IActionHandler<Pong>
    {
        public void Invoke(Pong action) => action.Handlers.Add(this);
    }
}
