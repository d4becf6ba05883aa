namespace ScheduleIEndgameArsenal;

/// <summary>A client's Hello, or the host's Snapshot of the shop settings.</summary>
internal enum ArsenalNetKind
{
    Hello,
    Snapshot
}
