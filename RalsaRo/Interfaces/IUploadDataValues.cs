// ReSharper disable once CheckNamespace
namespace RalsaRo.Interfaces;

/// <summary>
/// Statistics values of an upload, as UploadDataValues carries them.
/// </summary>
public interface IUploadDataValues
{
}
