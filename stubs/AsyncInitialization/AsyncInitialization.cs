// Stand-in for the AspNetCore.AsyncInitialization package, which no registry here serves.
// Only the members the program calls: initializers are registered in order and run, one after
// another in one scope, before the host starts serving.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace AspNetCore.AsyncInitialization
{
    public interface IAsyncInitializer
    {
        Task InitializeAsync();
    }

    public static class AsyncInitializationExtensions
    {
        public static IServiceCollection AddAsyncInitializer<T>(this IServiceCollection services)
            where T : class, IAsyncInitializer
        {
            return services.AddTransient<IAsyncInitializer, T>();
        }

        public static async Task InitAsync(this IHost host)
        {
            using var scope = host.Services.CreateScope();
            foreach (var initializer in scope.ServiceProvider.GetServices<IAsyncInitializer>())
            {
                await initializer.InitializeAsync();
            }
        }
    }
}
