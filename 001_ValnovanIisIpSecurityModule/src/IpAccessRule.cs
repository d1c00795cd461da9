using System.Configuration;

namespace Valnovan.Iis.IpSecurityModule
  {
  /// <summary>
  /// Define a rule for access to the server.
  /// </summary>
  public class IpAccessRule : ConfigurationElement
    {
    #region Schema

    /// <summary>
    /// A path for public access.
    /// </summary>
    public const string Property_path = "path";

    /// <summary>
    /// An optional name for this rule, for documentation purposes.
    /// </summary>
    public const string Property_name = "name";

    /// <summary>
    /// Whether this rule applies to this path alone, or also its immediate contents.
    /// </summary>
    public const string Property_applyToContents = "applyToContents";

    /// <summary>
    /// Whether this rule applies to the entire tree inside the target path recursively after that.
    /// </summary>
    public const string Property_recursive = "recursive";

    /// <summary>
    /// Header key for the target of a permit rule.
    /// </summary>
    public const string Property_permitTarget = "permit";

    #endregion



    #region Members

    #region ToString

    /// <summary>
    /// Write a human-comprehensible version of the rule.
    /// </summary>

    /// <returns>
    /// The value of parts of the rule, including any name if set, and the path of the rule.
    /// </returns>
    public override string ToString()
      {
      if (string.IsNullOrEmpty(name))
        {
        // Used in the module's log messages. name is optional, and both null and empty count as
        // unset.
        return path;
        }
      else
        {
        return string.Format("{0} ({1})", name, path);
        }
      }

    #endregion


    #region Path

    /// <summary>
    /// Value for the path to protect, relative to the virtual root directory.
    /// </summary>
    [ConfigurationProperty(Property_path, IsRequired = true, IsKey = true)]
    public string path
      {
      get
        {
        // Required, and the key of the element in its collection; Init stores the rule under this
        // value, matched against paths such as "/admin".
        return (string)(base[Property_path]);
        }

      set
        {
        base[Property_path] = value;
        }
      }

    #endregion


    #region Applicability

    /// <summary>
    /// Whether this rule applies to resources directly inside this <c>path</c>.
    /// </summary>
    [ConfigurationProperty(Property_applyToContents, IsRequired = false, DefaultValue = "true")]
    public bool applyToContents
      {
      get
        {
        // Ignored whenever recursive is true, because Init checks recursive first.
        return (bool)(base[Property_applyToContents]);
        }

      set
        {
        base[Property_applyToContents] = value;
        }
      }

    #endregion


    #region Applicability and Recursion


    /// <summary>
    /// Whether this rule applies recursively (such as to all subdirectories after a 'parent' directory protected by the rule).
    /// </summary>
    [ConfigurationProperty(Property_recursive, IsRequired = false, DefaultValue = "true")]
    public bool recursive
      {
      get
        {
        // Defaults to true, so a rule without this attribute covers the whole subtree below its
        // path.
        return (bool)(base[Property_recursive]);
        }

      set
        {
        base[Property_recursive] = value;
        }
      }

    #endregion


    #region Permit Target

    /// <summary>
    /// Specifies a target for the permit rule, such as all addresses or only the local loopback address.
    /// </summary>
    [ConfigurationProperty(Property_permitTarget, IsRequired = true)]
    public PermitTarget permit
      {
      get
        {
        // Required with no default, so every rule must name None, LocalOnly or All; None denies
        // every client.
        return (PermitTarget)(base[Property_permitTarget]);
        }

      set
        {
        base[Property_permitTarget] = value;
        }
      }

    #endregion


    #region Name

    /// <summary>
    /// Optional name for the rule, for documentation purposes
    /// </summary>
    [ConfigurationProperty(Property_name, IsRequired = false)]
    public string name
      {
      get
        {
        return (string)(base[Property_name]);
        }

      set
        {
        base[Property_name] = value;
        }
      }

    #endregion


    #region IsReadOnly

    /// <summary>
    /// Override default and report that a rule is not set read-only.
    /// </summary>
    /// <returns>
    /// False
    /// </returns>
    public override bool IsReadOnly()
      {
      // i.e., the rule is not protected against write access right now; usually used in cases where a configuration element
      // should be editable.
      return false;
      }

    #endregion


    #region Constructors
    /// <summary>
    /// C'tor
    /// </summary>    
    public IpAccessRule()
      {
      }


    /// <summary>
    /// C'tor
    /// </summary>

    /// <param name="newPath">
    /// Path to be protected by a rule
    /// </param>

    /// <param name="newPermitTarget">
    /// Target (e.g. All) of this permit
    /// </param>

    /// <param name="newRecursive">
    /// Whether rule operates upon contents of its folders recursively
    /// </param>

    /// <param name="newApplyToContents">
    /// Whether rule applies to resources directly inside its path
    /// </param>
    public IpAccessRule(string newPath, PermitTarget newPermitTarget, bool newRecursive, bool newApplyToContents)
      {
      // Values go through the same property storage the configuration system fills, so a rule
      // built here behaves like one read from Web.config.
      path = newPath;
      permit = newPermitTarget;
      recursive = newRecursive;
      applyToContents = newApplyToContents;
      }

    #endregion

    #endregion
    }
  }
