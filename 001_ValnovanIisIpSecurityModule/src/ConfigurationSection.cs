using System;
using System.Configuration;

namespace Valnovan.Iis.IpSecurityModule
  {
  /// <summary>
  /// Define a configuration section object for the IP security module, allowing the Web.config file to set rules and behaviors.
  /// </summary>
  public class ConfigurationSection : System.Configuration.ConfigurationSection
    {
    #region Schema

    /// <summary>
    /// The name of the configuration section collection.
    /// </summary>
    public const string SectionName = "ValnovanIpSecurity";

    /// <summary>
    /// Header key for the denial method.
    /// </summary>
    public const string Property_DenyMode = "denyMode";

    /// <summary>
    /// Header key for the response code to return for denied requests.
    /// </summary>
    public const string Property_DenyError = "denyError";

    /// <summary>
    /// Header key for the stored rules.
    /// </summary>
    public const string Property_Rules = "rules";

    /// <summary>
    /// Header key for whether to recognize certain proxy headers in determining the request source
    /// </summary>
    public const string Property_RecognizeProxyClientIp = "recognizeProxyClientIp";

    /// <summary>
    /// Header key for any extra local IP addresses.
    /// </summary>
    public const string Property_AdditionalLocalIps = "additionalLocalIps";

    #endregion



    #region Members

    #region DenyMethod

    /// <summary>
    /// Define how a request that is not permitted is denied.
    /// </summary>
    [ConfigurationProperty(ConfigurationSection.Property_DenyMode, DefaultValue = "ReturnError")]
    public DenyMethod denyMode
      {
      get
        {
        // The configuration system converts the attribute text, and the "ReturnError" default, to
        // the enum by name; an unknown name fails when the section loads.
        return (DenyMethod)this[Property_DenyMode];
        }

      set
        {
        this[Property_DenyMode] = value;
        }
      }

    #endregion



    #region DenyError

    /// <summary>
    /// Define the error code that is returned if <c>denyMode</c> is <c>ReturnError</c>.
    /// </summary>
    [ConfigurationProperty(ConfigurationSection.Property_DenyError, DefaultValue = "Forbidden")]
    public DenyError denyError
      {
      get
        {
        // Defaults to Forbidden, so denied requests get 403 unless set otherwise. Only read when
        // denyMode is ReturnError.
        return (DenyError)this[Property_DenyError];
        }

      set
        {
        this[Property_DenyError] = value;
        }
      }

    #endregion



    #region RecognizeProxyClientIp

    /// <summary>
    /// Whether to recognize certain proxy headers in determining the client's IP address.
    /// </summary>
    [ConfigurationProperty(ConfigurationSection.Property_RecognizeProxyClientIp, DefaultValue = "false")]
    public Boolean recognizeProxyClientIp
      {
      get
        {
        return (Boolean)this[Property_RecognizeProxyClientIp];
        }

      set
        {
        this[Property_RecognizeProxyClientIp] = value;
        }
      }

    #endregion



    #region Rule Collection

    /// <summary>
    /// The set of rules for IP based security.
    /// </summary>
    [ConfigurationProperty(Property_Rules, IsRequired = false, IsDefaultCollection = false)]
    [ConfigurationCollection(typeof(IpAccessRule))]
    public RuleCollection rules
      {
      get
        {
        // Each entry becomes an IpAccessRule. Init reads them once per module instance, so the
        // rule map does not follow later changes to this collection.
        return ((RuleCollection)(base[Property_Rules]));
        }

      set
        {
        base[Property_Rules] = value;
        }
      }

    #endregion



    #region Additional Local IPs

    /// <summary>
    /// Additional IP addresses to be recognized as local.
    /// </summary>
    [ConfigurationProperty(Property_AdditionalLocalIps, IsRequired = false, IsDefaultCollection = false)]
    [ConfigurationCollection(typeof(IpElement))]
    public IpCollection additionalLocalIps
      {
      get
        {
        // Entries are parsed by StringIpConverter, so a malformed address fails when the section
        // loads rather than at request time.
        return ((IpCollection)(base[Property_AdditionalLocalIps]));
        }

      set
        {
        base[Property_AdditionalLocalIps] = value;
        }
      }

    #endregion

    #endregion
    }
  }
