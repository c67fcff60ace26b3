namespace Cyvevik.Agent.Shared;

/// <summary>
/// Estado de funcionamiento del device:
///   healthy    — agent + servicios + watchers activos sin incidentes recientes
///   degraded   — servicio caído, watcher inactivo o incidente reciente
///   offline    — sin heartbeat por tiempo
///   blocked    — componente crítico detenido
/// </summary>
public enum OperationalStatus
{
    /// <summary>
    /// Declaration order fixes the values 0 to 3; reordering changes them.
    /// </summary>
    Healthy,

    Degraded,

    Offline,

    Blocked,
}
