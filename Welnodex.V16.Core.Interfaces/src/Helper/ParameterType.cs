namespace Welnodex.V16.Core.Interfaces.Helper
{
  /// <summary>
  /// Types of command parameters
  /// </summary>
  public enum ParameterType
  {
    /// <summary>
    /// The only parameter type defined is the channel selection.
    /// </summary>
    Channels
  }
}
