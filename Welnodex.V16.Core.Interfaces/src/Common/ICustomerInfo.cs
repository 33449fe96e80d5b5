namespace Welnodex.V16.Core.Interfaces.Common
{
  /// <summary>
  /// Represents the customer data stored with a timer
  /// </summary>
  public interface ICustomerInfo
  {
    /// <summary>
    /// Customer number
    /// </summary>
    string CustomerNumber { get; set; }

    /// <summary>
    /// Customer name
    /// </summary>
    string CustomerName { get; set; }

    /// <summary>
    /// Customer address
    /// </summary>
    string CustomerAddress { get; set; }

    /// <summary>
    /// Additional information
    /// </summary>
    string CustomerAdditionalInfo { get; set; }

    /// <summary>
    /// PIN
    /// </summary>
    string PIN { get; set; }

    /// <summary>
    /// Clones the customer info
    /// </summary>
    ICustomerInfo Clone();

    /// <summary>
    /// Compares the values with another customer info
    /// </summary>
    bool Equals(ICustomerInfo obj);
  }
}
