namespace BelbeRia.Services;

/// <summary>
/// Keeps the addresses of the observaciones and inventario web sockets.
/// </summary>
public class WebSocketService
{
    public string ObservacionesUrl { get; }
    public string InventarioUrl { get; }

    public WebSocketService(string observacionesUrl, string inventarioUrl)
    {
        ObservacionesUrl = observacionesUrl;
        InventarioUrl = inventarioUrl;
    }
}
