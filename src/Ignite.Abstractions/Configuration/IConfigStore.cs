namespace Ignite.Configuration;

/// <summary>
///     Reads and writes named configuration files.
/// </summary>
public interface IConfigStore
{
    /// <summary>
    ///     Loads a named config, returns the default instance if the file doesn't exist.
    /// </summary>
    Task<T> LoadAsync<T>( string name = "config", CancellationToken ct = default ) where T : class, new();

    /// <summary>
    ///     Saves a named config.
    /// </summary>
    Task SaveAsync<T>( T value, string name = "config", CancellationToken ct = default ) where T : class;

    /// <summary>
    ///     Whether a config file with this name exists.
    /// </summary>
    bool Exists( string name = "config" );

    /// <summary>
    ///     Deletes a config file.
    /// </summary>
    bool Delete( string name = "config" );
}
