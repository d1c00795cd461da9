namespace Valnovan.Iis.IpSecurityModule
  {
  /// <summary>
  /// Actions that can occur when a request violates a given IP security rule.
  /// </summary>
  public enum DenyMethod
    {
    /// <summary>
    /// Immediately abort the request, as if there was a network or other system failure retrieving the item that was requested.
    /// </summary>
    AbortRequest = 0,

    /// <summary>
    /// Redirect to the forms authentication login page.
    /// </summary>
    RedirectToFormsLogin = 1,

    /// <summary>
    /// Return a standard HTTP error result (403, 404, 401).
    /// </summary>
    ReturnError = 2
    };


  /// <summary>
  /// Specifies how to respond to a request that triggered a given rule.
  /// </summary>
  public enum DenyError
    {
    /// <summary>
    /// Use when no credentials were supplied; the client should be prompted to provide credentials.
    /// </summary>
    Unauthorized = 0,

    /// <summary>
    /// Specifies that the authorization was effective; the forbidden error can be used when no credentials were supplied, or
    /// where valid, known user credentials were supplied, but were insufficient for the requested resource.
    /// </summary>
    Forbidden = 1,

    /// <summary>
    /// Definitively states that the page cannot be found (in either context); specifies that the URL was understood, but that the
    /// item referred to is not currently accessible.  Use if the configuration disallows the specified client(s), in an attempt
    /// to conceal protected information or operations from unauthorized access.
    /// </summary>
    NotFound = 2
    };


  /// <summary>
  /// The target of a given IP security rule
  /// </summary>
  public enum PermitTarget
    {
    /// <summary>
    /// Permit no requests.
    /// </summary>
    None = 0,

    /// <summary>
    /// Permit only requests originating at the server or from an additional local IP address.
    /// </summary>
    LocalOnly = 1,

    /// <summary>
    /// Permit all requests.
    /// </summary>
    All = 2
    }
  }
