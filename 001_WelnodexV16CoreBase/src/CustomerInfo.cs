using Welnodex.V16.Core.Interfaces.Common;

namespace Welnodex.V16.Core.Base
{
  /// <summary>
  /// Plain holder of customer contact data with a copy and a value comparison.
  /// </summary>
  public class CustomerInfo : ICustomerInfo
  {
    public string CustomerNumber { get; set; }
    public string CustomerName { get; set; }
    public string CustomerAddress { get; set; }
    public string CustomerAdditionalInfo { get; set; }
    public string PIN { get; set; }

    public ICustomerInfo Clone()
    {
      return new CustomerInfo
               {
                 CustomerAddress = this.CustomerAddress,
                 CustomerName = this.CustomerName,
                 CustomerNumber = this.CustomerNumber,
                 CustomerAdditionalInfo = this.CustomerAdditionalInfo,
                 PIN = this.PIN
               };
    }
    /// <summary>
    /// Throws NullReferenceException if any field on this instance is null; fields on the other
    /// instance may be null and then compare as unequal.
    /// </summary>
    public bool Equals(ICustomerInfo obj)
    {
      bool retVal = obj != null;

      if (retVal)
      {
        retVal = CustomerAddress.Equals(obj.CustomerAddress) &&
                 CustomerName.Equals(obj.CustomerName) &&
                 CustomerNumber.Equals(obj.CustomerNumber) &&
                 CustomerAdditionalInfo.Equals(obj.CustomerAdditionalInfo) &&
                 PIN.Equals(obj.PIN);
      }

      return retVal;
    }
  }
}
