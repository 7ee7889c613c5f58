/*
 * Immutable records for enrollment: machine identity and hardware details go in; a device id,
 * agent token and interval seconds come back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyteVex;

/// <summary>
/// Only token, machine id and hostname are non-nullable.
/// </summary>
public sealed record EnrollRequest(
    string enroll_token,
    string machine_id,
    string hostname,
    string? os_name,
    string? os_version,
    string? os_build,
    string? os_arch,
    string? cpu_model,
    int? cpu_cores,
    decimal? ram_gb,
    decimal? disk_total_gb,
    string? mac_address,
    string? agent_version
);

public sealed record EnrollResponse(
    string device_id,
    string agent_token,
    int heartbeat_interval_sec,
    int inventory_interval_sec,
    string? realtime_url = null,
    string? realtime_anon_key = null
);
