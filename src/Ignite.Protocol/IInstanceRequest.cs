namespace Ignite.Protocol;

/// <summary>A panel request about one instance: what it needs of the caller, and what it changes.</summary>
public interface IInstanceRequest
{
    /// <summary>The permission the caller must hold.</summary>
    string Permission { get; }

    /// <summary>What the request changes, in words for the log, or null when it only reads.</summary>
    string? Change { get; }
}
