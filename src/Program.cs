using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Caching;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using VelraTro.CAP;
using VelraTro.Model;
using VelraTro.Security.Model;
using VelraTro.Security.Upstream;
using VelraTro.Security.Upstream.CynoBex;

namespace VelraTro.Security
{
    /// <summary>
    /// Serves the pushes to the real-name platform: POST /project, /personnel and /attendance,
    /// each answering the push's result and the items with their OutIds.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Services.AddHttpClient();
            builder.Services.AddMemoryCache();
            builder.Services.AddSingleton<ICapPublisher, CapPublisher>();
            builder.Services.AddSingleton<ICache, Cache>();
            // Bound once and kept as a singleton, so configuration changed after the first
            // resolution is not seen.
            builder.Services.AddSingleton(provider => provider.GetRequiredService<IConfiguration>().GetSection(RealNameService.ProviderName).Get<AuthInfo>());
            // Scoped, so each request gets its own service instance.
            builder.Services.AddScoped<BaseRealNameService, RealNameService>();

            WebApplication app = builder.Build();
            // A static shared by every host in the process; set before Run so requests see it.
            Extensions.ImageHost = app.Configuration["ImageHost"];
            // The answer holds the same list after the push, so OutIds the service wrote onto the
            // items come back; minimal APIs write camelCase names, as "result" and "outId".
            app.MapPost("/project", async (List<PushProjectRequest> items, BaseRealNameService service, AuthInfo auth) =>
                new { Result = await service.PushProjectAsync(items, auth), Items = items });
            app.MapPost("/personnel", async (List<PushPersonnelRequest> items, BaseRealNameService service, AuthInfo auth) =>
                new { Result = await service.PushPersonnelAsync(items, auth), Items = items });
            // Attendance takes one item, not a list.
            app.MapPost("/attendance", async (AttendanceItem item, BaseRealNameService service, AuthInfo auth) =>
                new { Result = await service.PushAttendAsync(item, auth), Item = item });
            app.Run();
        }
    }
}
