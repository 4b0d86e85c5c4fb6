// Stand-in for the Velroria server's device routes: the account's iOS Devices, registered by UDID
// (the same UDID again updates it), latest first.
using Velroria.Contracts;

namespace Velroria.Stubs;

public static class DeviceRoutes
{
    public static void MapDeviceRoutes(this WebApplication app)
    {
        app.MapGet("/api/v1/me/devices", (HttpContext http, StubWorld w) =>
        {
            if (w.Authed(http) is not { } a) return StubWorld.Unauthorized();
            lock (a.Devices) return Results.Ok(a.Devices.ToArray());
        });

        app.MapPost("/api/v1/me/devices", (RegisterDeviceRequest r, HttpContext http, StubWorld w) =>
        {
            if (w.Authed(http) is not { } a) return StubWorld.Unauthorized();
            if (string.IsNullOrWhiteSpace(r.Udid))
                return StubServer.Error(400, ErrorCodes.InvalidRequest, "A device is registered by its UDID.");
            var device = new DeviceDto(r.Udid.Trim(), r.Name, r.Platform, "ENABLED");
            lock (a.Devices)
            {
                a.Devices.RemoveAll(d => d.Udid.Equals(device.Udid, StringComparison.OrdinalIgnoreCase));
                a.Devices.Insert(0, device);
            }
            return Results.Ok(device);
        });
    }
}

public sealed partial class StubAccount
{
    public List<DeviceDto> Devices { get; } = [];
}
