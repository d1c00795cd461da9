using System;
using System.Configuration;

namespace Valnovan.Iis.IpSecurityModule
  {
  /// <summary>
  /// Define a multi-item class of additional IP Addresses for permitting origin IP addresses of HTTP requests
  /// </summary>
  public class IpCollection : ConfigurationElementCollection
    {
    #region Constructor

    /// <summary>
    /// C'tor
    /// </summary>    
    public IpCollection()
      {
      }

    #endregion


    #region Overridden methods

    /// <summary>
    /// Help make new collection elements
    /// </summary>

    /// <returns>
    /// A new <code>IpElement</code>.
    /// </returns>
    protected override ConfigurationElement CreateNewElement()
      {
      // Only IpElement instances are made, so the cast in GetElementKey always succeeds for
      // elements of this collection.
      return new IpElement();
      }


    /// <summary>
    /// Access an <code>IpElement</code> from the collection.
    /// </summary>

    /// <param name="element">
    /// The <code>IpElement</code> object to access the key of.
    /// </param>

    /// <returns>
    /// The single key representing this <code>IpElement</code>.
    /// </returns>
    protected override Object GetElementKey(ConfigurationElement element)
      {
      // The key is the IPAddress itself, so entries are identified by address equality rather than
      // by their text.
      return (element as IpElement).IP;
      }

    #endregion
    }
  }
