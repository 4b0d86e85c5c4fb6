// Stand-in, not the product: builds the one web host that serves every HTTP stand-in.
// `--urls` sets where it listens (default http://127.0.0.1:5080).
using Microsoft.AspNetCore.Http.Json;
using Velroria.Contracts;

namespace Velroria.Stubs;

public static class StubServer
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.Configure<JsonOptions>(o => o.SerializerOptions.PropertyNameCaseInsensitive = true);
        builder.Services.AddSingleton<StubWorld>();

        var app = builder.Build();
        app.MapAccountRoutes();
        app.MapAscRoutes();
        app.MapAppStoreConnectApi();
        app.MapBuildRoutes();
        app.MapDeviceRoutes();
        return app;
    }

    /// <summary>The contracts' error body with its code.</summary>
    public static IResult Error(int status, string code, string message) =>
        Results.Json(new ErrorResponse(code, message), statusCode: status);

    /// <summary>Where this host answers, for links it hands out (checkout, storage).</summary>
    public static string Origin(HttpContext http) => $"{http.Request.Scheme}://{http.Request.Host}";
}
