/*
 * Enums naming a plugin UI's origin and the operation requested on it.
 */
namespace Ignite.Protocol;

public enum PluginUiSource { Ignite, Game }
public enum PluginUiOperation { List, Describe, Act }
