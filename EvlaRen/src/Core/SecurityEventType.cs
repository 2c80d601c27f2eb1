namespace EvlaRen.Core;

public enum SecurityEventType
{
    ProcessCreate,
    SuspiciousProcess,
    LolbinExecution,
    AmsiAlert,
    InjectionDetected,
    NetworkConnection,
}
