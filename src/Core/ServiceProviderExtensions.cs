/*
 * Extension methods that register this project's types with the dependency injection container.
 * AddSakuraService wires the hub manager, the verification services, the hub handlers and the
 * report generators. AddSakuraDomainService wires the verification repositories. Both must be
 * called at startup for these types to resolve.
 */
using Microsoft.Extensions.DependencyInjection;
using Sakura.Core.Common;
using Sakura.Core.Common.Handlers;
using Sakura.Core.Common.Manager;
using Sakura.Core.Common.TemplateEngine;
using Sakura.Core.Domain.Repositories;
using Sakura.Core.Domain.Services;
using Sakura.Core.Dto;
using Sakura.Modules.Operation.Dto;

namespace Sakura.Core
{
    public static class ServiceProviderExtensions
    {
        /// <summary>
        /// Добавить Сервисы в конкретный домен.
        /// А также Типы указываются в одном месте.
        /// </summary>
        public static void AddSakuraService(this IServiceCollection services)
        {
            // One HubManager instance is shared by every consumer, including Unit instances that
            // look it up through GetService.
            services.AddSingleton<HubManager>();

            services.AddScoped<IOperationVerificationService, OperationVerificationService>();
            services.AddScoped<IVerificationProtocolService, VerificationProtocolService>();

            // The same handler class is registered under three message types. Each registration is
            // separate, so within one scope each interface gets its own instance.
            services.AddScoped<IHubHandler<EntityUpdatedDto>, EntityProxyToModbusHandler>();
            services.AddScoped<IHubHandler<AsnCreateOperationDto>, EntityProxyToModbusHandler>();
            services.AddScoped<IHubHandler<AsnEndFillingDto>, EntityProxyToModbusHandler>();

            services.AddScoped<DocumentReportGenerator>();
            services.AddScoped<ShiftReportGenerator>();
            services.AddScoped<ReportGenerator>();
        }

        /// <summary>
        /// Добавить Сервисы в репозитории данных для проекта.
        /// </summary>
        public static void AddSakuraDomainService(this IServiceCollection services)
        {
            services.AddScoped<IVerificationProtocolRepository, VerificationProtocolRepository>();
            services.AddScoped<IOperationVerificationRepository, OperationVerificationRepository>();
        }
    }
}
