/*
 * Immutable records for a device and for a request to register one, whose platform defaults to
 * "IOS" when omitted.
 */
namespace Velroria.Contracts;

public sealed record DeviceDto(
    string Udid,
    string Name,
    string Platform,
    string Status);

public sealed record RegisterDeviceRequest(
    string Udid,
    string Name,
    string Platform = "IOS");
