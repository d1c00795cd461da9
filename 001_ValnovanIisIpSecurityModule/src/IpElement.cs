using System.Configuration;
using System.Net;

namespace Valnovan.Iis.IpSecurityModule
  {
  /// <summary>
  /// <para>A configurable single loopback-permitted IP address.</para>
  /// </summary>
  public class IpElement : ConfigurationElement
    {
    #region Schema

    /// <summary>
    /// Key for a single item of a class.
    /// </summary>
    public const string Property_IP = "IP";

    #endregion


    #region Members

    #region IP

    /// <summary>
    /// The IP address for the client who wants loopback access to IIS.
    /// </summary>
    [ConfigurationProperty(Property_IP, IsRequired = false, IsKey = true)]
    [System.ComponentModel.TypeConverter(typeof(StringIpConverter))]
    public IPAddress IP
      {
      get
        {
        // Already an IPAddress: StringIpConverter parses the attribute text, so a malformed entry
        // fails when the section loads.
        return (IPAddress)(base[Property_IP]);
        }

      set
        {
        base[Property_IP] = value;
        }
      }

    #endregion

    #endregion
    }
  }
