/*
 * Checks that the client factory takes the host's logger and driver options from the container.
 * The parts hold the registered logger, and the client's IsRetryable uses the host's predicate,
 * true for TimeoutException and false for IOException.
 */
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Agents.Client.CommandLine;
using TELTATRO.Agents.Drivers.CommandLine;
using TELTATRO.Common.Logging;

namespace Tests;

public class RegistrationTests
{
    private sealed class HostLogger : IErrorLogger
    {
        public void AddToErrorLog(Exception exception, string message, LogMetaData? metaData = null)
        {
        }
    }

    [Fact]
    public void TheFactoryBuildsClientsFromTheHostsPartsAndOptions()
    {
        HostLogger logger = new();
        using ServiceProvider services = TestHost.Services(TestHost.Agent("true"), host => host
            .AddSingleton<IErrorLogger>(logger)
            .AddSingleton(new CommandLineDriverOptions { IsRetryableFailure = exception => exception is TimeoutException }));

        CommandLineChatParts parts = services.GetRequiredService<CommandLineChatParts>();
        using CommandLineChatClient client = TestHost.Client(services);

        Assert.Same(logger, parts.Logger);
        Assert.True(client.IsRetryable(new TimeoutException()));
        Assert.False(client.IsRetryable(new IOException()));
    }
}
