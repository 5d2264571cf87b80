namespace Evrerel;

/// <summary>
/// Implemented and registered by the library's caller: names its systems and tells the default one.
/// </summary>
public interface ISystemContext
{
    string GetSystemName(string systemCatalogId);

    string GetDefaultSystemCatalogId();
}
