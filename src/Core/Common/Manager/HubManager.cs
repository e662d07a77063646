using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Sakura.Core.Common.Manager;
public class HubManager
{
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly ILogger<HubManager> _logger;
    public HubManager(IServiceScopeFactory serviceScopeFactory, ILogger<HubManager> logger)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _logger = logger;
    }
    public async void Emit<T>(T payload)
    {
        try
        {
            using var scope = _serviceScopeFactory.CreateScope();
            var handlers = scope.ServiceProvider.GetServices<IHubHandler<T>>().ToArray();

            foreach (var handler in handlers)
            {
                try
                {
                    await handler.Handle(payload);
                }
                catch (Exception e)
                {
                    _logger.LogCritical(e, handler.GetType().Name);
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, typeof(T).Name);
        }
    }
}
