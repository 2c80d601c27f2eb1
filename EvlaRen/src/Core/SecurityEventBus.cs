using EvlaRen.Models;

namespace EvlaRen.Core;

/// <summary>
/// Lightweight pub/sub bus so the tray app / UI can observe high-value
/// security-relevant events without polling.
/// </summary>
public class SecurityEventBus
{
    public event Action<SecurityEvent>? EventPublished;

    public void Publish(SecurityEvent evt)
    {
        // Handlers run synchronously on the publisher's thread; one that throws stops the rest and
        // reaches the caller.
        EventPublished?.Invoke(evt);
    }
}
