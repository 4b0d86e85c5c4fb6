/*
 * Declares shared enums for plans, signing modes, member status and Git access, each written to
 * JSON as its member name rather than a number.
 */
using System.Text.Json.Serialization;

namespace Velroria.Contracts;

/// <summary>
/// Because JSON carries member names, renaming a member changes the serialized text that other
/// systems exchange.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PlanKind
{
    Membership,
    Payg,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SigningMode
{
    AscApiKey,
    ServiceAccountSession,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MemberStatus
{
    New,
    Pending,
    Active,
    Rejected,
    Suspended,
    Cancelled,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GitAccessStatus
{
    Public,
    Connected,
    TokenOnFile,
    NeedsAccess,
    Unknown,
}
