/*
 * Lets a service drop all its cache entries, or only the named keys.
 */
namespace Evrerel;

public interface ICacheClearable
{
    void ResetCache();

    void ClearCaches(params string[] keys);
}
