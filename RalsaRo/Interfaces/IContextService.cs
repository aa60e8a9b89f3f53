// ReSharper disable once CheckNamespace
namespace RalsaRo.Interfaces;

/// <summary>
/// In ContextService these properties stay unset until SetContext copies request, configuration and
/// claim values into them.
/// </summary>
public interface IContextService
{
    void SetContext();

    string Guid { get; set; }
    string Path { get; set; }
    string Ip { get; set; }
    string Method { get; set; }
    string User { get; set; }
    string Role { get; set; }
    int Userid { get; set; }
    string MsSqlConn { get; set; }
    string PdvDbName { get; set; }
}
