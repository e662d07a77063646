/*
 * Turns exceptions thrown further down the pipeline into HTTP status codes, mostly with an empty
 * body. Catch clauses are tried top to bottom, so a subclass goes to the first clause naming it or
 * a base type: ArgumentNullException gets 400, ObjectDisposedException gets 406. Only 400, 412 and
 * 500 put text in the body; unlisted exceptions are logged and rethrown.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Sakura.Core.Exceptions;
using Sakura.Core.Unit.Common.Exceptions;

namespace Sakura.Middleware;

public class ExceptionTransformMiddleware
{
    private readonly RequestDelegate next;
    private ILogger<ExceptionTransformMiddleware> logger;

    public ExceptionTransformMiddleware(RequestDelegate next, ILogger<ExceptionTransformMiddleware> logger)
    {
        this.next = next;
        this.logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await next.Invoke(context);
        }
        catch (ObjectNotFoundException)
        {
            context.Response.StatusCode = 404;
            await context.Response.WriteAsync(string.Empty);
        }
        catch (ObjectNotUniqueException)
        {
            context.Response.StatusCode = 409;
            await context.Response.WriteAsync(string.Empty);
        }
        catch (AccessDeniedException)
        {
            context.Response.StatusCode = 403;
            await context.Response.WriteAsync(string.Empty);
        }
        catch (ArgumentException e)
        {
            context.Response.StatusCode = 400;
            await context.Response.WriteAsync(e.ParamName ?? string.Empty);
        }
        catch (InvalidOperationException e)
        {
            logger.LogError(e, "406");
            context.Response.StatusCode = 406;
            await context.Response.WriteAsync(string.Empty);
        }
        catch (MetrologyLibraryNotFoundException)
        {
            context.Response.StatusCode = 510;
            await context.Response.WriteAsync(string.Empty);
        }
        catch (MetrologyLibraryIncorrectHashException)
        {
            context.Response.StatusCode = 511;
            await context.Response.WriteAsync(string.Empty);
        }
        catch (NotImplementedException)
        {
            context.Response.StatusCode = 501;
            await context.Response.WriteAsync(string.Empty);
        }
        catch (Exception e) when (e is SakuraException || e is SakuraUnitException || e is OverflowException)
        {
            context.Response.StatusCode = 412;
            await context.Response.WriteAsync(GetErrorResponse(e));
        }
        catch (InvalidProgramException e)
        {
            context.Response.StatusCode = 500;

            // The message is sent as is; ConfigurationMiddleware wraps database and restore
            // failures in this type so their messages reach the client.
            await context.Response.WriteAsync(e.Message);
        }
        catch (Exception e)
        {
            logger.LogError(e, e.Message);
            // Rethrown after logging, so the host's own error handling decides the response.
            throw;
        }
    }

    /// <summary>
    /// An OverflowException with message m gives {"title":"OverflowException","description":"m"}.
    /// </summary>
    private string GetErrorResponse(Exception e)
    {
        var details = new
        {
            title = e.GetType().Name,
            description = e.Message
        };

        return JsonConvert.SerializeObject(details);
    }
}
