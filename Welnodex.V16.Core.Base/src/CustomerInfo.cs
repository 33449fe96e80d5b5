/*
 * Holds five customer text fields and lets callers copy and compare them by value through
 * ICustomerInfo.
 */
using Welnodex.V16.Core.Interfaces.Common;

namespace Welnodex.V16.Core.Base
{
  public class CustomerInfo : ICustomerInfo
  {
    public string CustomerNumber { get; set; }
    public string CustomerName { get; set; }
    public string CustomerAddress { get; set; }
    public string CustomerAdditionalInfo { get; set; }
    public string PIN { get; set; }

    public ICustomerInfo Clone()
    {
      // Strings are immutable, so copying the references gives a clone that changes independently
      // of the source.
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
    /// Compares each field by value; a null field on either instance equals only a null field
    /// on the other instance.
    /// </summary>
    public bool Equals(ICustomerInfo obj)
    {
      // A null argument returns false. string.Equals compares ordinally and case-sensitively, so
      // "abc" and "ABC" differ.
      bool retVal = obj != null;

      if (retVal)
      {
        retVal = string.Equals(CustomerAddress, obj.CustomerAddress) &&
                 string.Equals(CustomerName, obj.CustomerName) &&
                 string.Equals(CustomerNumber, obj.CustomerNumber) &&
                 string.Equals(CustomerAdditionalInfo, obj.CustomerAdditionalInfo) &&
                 string.Equals(PIN, obj.PIN);
      }

      return retVal;
    }
  }
}
