/*
 * Snapshot of the machine's identity and unattended-access state.
 */
namespace RemoteDesk.Client.Services;

public sealed record MachineStatus(bool Readable, string? MachineId, bool HasUnattendedPassword, string? Problem);
