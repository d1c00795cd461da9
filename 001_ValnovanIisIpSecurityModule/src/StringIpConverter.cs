using System;
using System.ComponentModel;
using System.Configuration.Provider;
using System.Globalization;
using System.Net;

namespace Valnovan.Iis.IpSecurityModule
  {
  /// <summary>
  /// Convert to and from the .NET <code>IPAddress</code> class.
  /// </summary>
  public class StringIpConverter : TypeConverter
    {
    #region Return methods

    /// <summary>
    /// Check whether an instance of an object may be converted from a specified type.
    /// </summary>

    /// <param name="context">
    /// The current contextual stack.
    /// </param>

    /// <param name="sourceType">
    /// A type that may define an <code>IPAddress</code> object.
    /// </param>

    /// <returns>
    /// True for strings, which can be converted to an IP address.
    /// </returns>
    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
      {
      // Configuration attributes arrive as strings, so only string sources are accepted.
      return sourceType.Equals(typeof(string));
      }


    /// <summary>
    /// Check whether an instance of an object may be converted to another type.
    /// </summary>

    /// <param name="context">
    /// The current contextual stack.
    /// </param>

    /// <param name="destinationType">
    /// A type that may define an <code>IPAddress</code> object itself.
    /// </param>

    /// <returns>
    /// True for the <code>IPAddress</code> type.
    /// </returns>
    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
      {
      return destinationType.Equals(typeof(IPAddress));
      }


    /// <summary>
    /// Try to convert the value provided to an IP address.
    /// </summary>

    /// <param name="context">
    /// The current context of variables and types to retain.
    /// </param>

    /// <param name="culture">
    /// The associated culture for these types, for this conversion operation.
    /// </param>

    /// <param name="value">
    /// The raw value to convert from.
    /// </param>

    /// <returns>
    /// A newly-made <code>IPAddress</code>.
    /// </returns>
    public override Object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, Object value)
      {
      // culture is ignored. IPAddress.Parse throws FormatException for text that is not an address
      // and ArgumentNullException for null, so a bad entry stops the section from loading.
      return IPAddress.Parse((string)value);
      }


    /// <summary>
    /// Convert the IP address provided to its string form.
    /// </summary>

    /// <param name="context">
    /// The context of currently-active variables and types.
    /// </param>

    /// <param name="culture">
    /// The language and culture against which these types should be parsed.
    /// </param>

    /// <param name="value">
    /// The value to convert.
    /// </param>

    /// <param name="destinationType">
    /// The type to convert to.
    /// </param>

    /// <returns>
    /// The string form of the <code>IPAddress</code>.
    /// </returns>
    public override Object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, Object value, Type destinationType)
      {
      // Gives the canonical text, which can differ from what was written; a full IPv6 address, for
      // example, comes back with its zero runs compressed.
      return ((IPAddress)value).ToString();
      }

    #endregion

    }
  }
