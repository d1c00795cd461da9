using System;
using System.Configuration;

namespace Valnovan.Iis.IpSecurityModule
  {
  /// <summary>
  /// Define a multi-item class of path rules for permitting HTTP requests
  /// </summary>
  public class RuleCollection : ConfigurationElementCollection
    {
    #region Overridden methods

    /// <summary>
    /// Help make new collection elements
    /// </summary>

    /// <returns>
    /// A new <code>IpAccessRule</code>.
    /// </returns>
    protected override ConfigurationElement CreateNewElement()
      {
      return new IpAccessRule();
      }


    /// <summary>
    /// Access the key of an <code>IpAccessRule</code> in the collection.
    /// </summary>

    /// <param name="element">
    /// The <code>IpAccessRule</code> object to access the key of.
    /// </param>

    /// <returns>
    /// The path the rule applies to, which identifies it.
    /// </returns>
    protected override Object GetElementKey(ConfigurationElement element)
      {
      return (element as IpAccessRule).path;
      }

    #endregion
    }
  }
