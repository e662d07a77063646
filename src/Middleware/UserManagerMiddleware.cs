/*
 * Loads the user named by the authenticated identity's "id" claim into UserManagerService, which
 * ASP.NET Core resolves and passes to InvokeAsync for each request; requests without that claim
 * pass on untouched.
 */
using System;
using System.Globalization;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Sakura.Modules.Glossary.User.Services;

namespace Sakura.Middleware;

public class UserManagerMiddleware
{
    private readonly RequestDelegate next;

    public UserManagerMiddleware(RequestDelegate next)
    {
        this.next = next;
    }

    public async Task InvokeAsync(HttpContext context, UserManagerService userManagerService)
    {
        if ((context.User.Identity as ClaimsIdentity)?.FindFirst("id") is { } userIdClaim)
        {
            try
            {
                // Any failure here, e.g. an id of "abc" failing to parse, is swallowed and the
                // request goes on with no user set.
                int userId = int.Parse(userIdClaim.Value, CultureInfo.InvariantCulture);
                await userManagerService.SetCurrentUser(userId);

                // A well-formed id that yields no current user ends the request with 401.
                if (userManagerService.Current == null)
                {
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsync(string.Empty);
                    return;
                }
            }
            catch {}
        }

        await next.Invoke(context);
    }
}
