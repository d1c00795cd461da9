using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web;

namespace Valnovan.Iis.IpSecurityModule
  {
  /// <remarks>
  /// A module of rules for IP-based restriction of access to web resources.
  /// </remarks>
  public class HttpModule : IHttpModule
    {

    // In-memory data structures
    private Util.TreeMap<IpAccessRule> pathToRule = new Util.TreeMap<IpAccessRule>();
    /// <summary>
    /// Stays null when the section is missing; AuthorizeRequest is only subscribed after it loads,
    /// so the handler never sees it null.
    /// </summary>
    private ConfigurationSection loadedConfiguration;


    /// <summary>
    /// Release resources held by the module; there are none.
    /// </summary>
    public void Dispose()
      {
      }


    /// <summary>
    /// Hook into an application to handle the authorization event of a resource being accessed.
    /// </summary>

    /// <param name="context">
    /// The application context.
    /// </param>
    public void Init(HttpApplication context)
      {
      // Find an appropriate configuration section
      loadedConfiguration =
        System.Web.Configuration.WebConfigurationManager.GetWebApplicationSection(ConfigurationSection.SectionName) as ConfigurationSection;

      // If there is no configuration for this service, stop now
      if (loadedConfiguration == null)
        {
        // Returning here skips the AuthorizeRequest subscription, so with no section every request
        // passes through unchecked.
        Trace.TraceWarning("IxdeZo:  Configuration section {0} not found!", ConfigurationSection.SectionName);
        return;
        }

      // Log
      System.Diagnostics.Trace.TraceInformation(
        "IxdeZo:  Loaded {0} rules, {1} additionalLocalIps",
        loadedConfiguration.rules.Count,
        loadedConfiguration.additionalLocalIps.Count);

      // Parse the rules into an internal representation
      foreach (IpAccessRule rule in loadedConfiguration.rules)
        {
        // Always is kept only when both flags are false. recursive is tested first, so
        // applyToContents has no effect on a recursive rule; as both default to true, a rule that
        // sets neither gets AllChildren.
        Util.TreeMap<IpAccessRule>.ApplicabilityScope scope = Util.TreeMap<IpAccessRule>.ApplicabilityScope.Always;

        if (rule.recursive)
          {
          scope = Util.TreeMap<IpAccessRule>.ApplicabilityScope.AllChildren;
          }
        else if (rule.applyToContents)
          {
          scope = Util.TreeMap<IpAccessRule>.ApplicabilityScope.DirectChildren;
          }

        // Lookups use the form produced by GetApplicationRelativeRequestPath, with a leading slash
        // and no trailing slash, such as "/admin".
        pathToRule.AddObject(rule.path, rule, scope);
        }

      // Subscribe to the event
      context.AuthorizeRequest += AuthorizeRequest;
      }


    /// <summary>
    /// Check all loaded rules to see if this request is authorized, and take appropriate steps.
    /// </summary>

    /// <param name="sender">
    /// An instance of <code>HttpApplication</code>, which will have its <code>Context</code> property set to the current
    /// HTTP request context.
    /// </param>

    /// <param name="e">
    /// EventArgs for the current methods of this class.
    /// </param>
    private void AuthorizeRequest(object sender, EventArgs e)
      {
      // Find out the HTTP request context to which this event applies
      HttpContext webContext = ((HttpApplication)sender).Context;
      bool permit = false;
      Exception exception = null;
      IpAccessRule matchedRule = null;

      // Find the application path.  Using virtual directories in IIS can cause the relative path to be incorrect, so this is
      // important to get right.
      var applicationDirectoryPath = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
      FileVersionInfo moduleVersionInfo = FileVersionInfo.GetVersionInfo(applicationDirectoryPath);

      // With which rule, if any, does this relative URL match?
      string relativeRequestUrl = GetApplicationRelativeRequestPath(webContext);
      // matchedRule stays null unless the lookup returns. A non-null exception means the rule is
      // unknown and is handled below by denying access, not by the no-rule default.
      exception = Util.DoNothrow(() => matchedRule = pathToRule.FindClosestApplicableObject(relativeRequestUrl));

      // Notify of an error
      if (exception != null)
        {
        // The exception is not rethrown, so this trace is its only record.
        Trace.TraceError(
          "IxdeZo:  Error {0} parsing URL {1}:  {2}{3}",
          exception.GetType().Name, webContext.Request.Url, exception.Message, exception.StackTrace);
        }

      // Check rules
      if (matchedRule != null)
        {
        if (matchedRule.permit == PermitTarget.LocalOnly)
          {
          permit = IsRequestIpLocalOrPermitted(loadedConfiguration, webContext.Request);
          }
        else if (matchedRule.permit == PermitTarget.All)
          {
          permit = true;
          }
        else
          {
          // Reached for None and for any numeric value outside the enum.
          permit = false;
          }

        // Logging
        if (permit)
          {
          Trace.TraceInformation(
            "IxdeZo:  Access to {0} by {1} granted by rule for {2}",  webContext.Request.Url, webContext.Request.UserHostAddress, matchedRule);
          }
        else
          {
          Trace.TraceInformation(
            "IxdeZo:  Access to {0} by {1} denied by rule for {2}",  webContext.Request.Url, webContext.Request.UserHostAddress, matchedRule);
          }
        }

      // The rule lookup failed, so the applicable rule is unknown; deny access
      else if (exception != null)
        {
        Trace.TraceWarning(
          "IxdeZo:  Could not determine rule for {0}; denying access to {1}",  webContext.Request.Url, webContext.Request.UserHostAddress);

        // An unknown rule is treated as a deny, not as a missing rule.
        permit = false;
        }

      // Otherwise, there is no rule and default is to allow access
      else
        {
        Trace.TraceInformation(
          "IxdeZo:  No rule found for {0}; permitting access to {1}",  webContext.Request.Url, webContext.Request.UserHostAddress);

        // Paths with no rule at all are open; restricting a path needs an explicit rule.
        permit = true;
        }

      // Take the appropriate steps to respond to/halt/deny request, if access was not permitted
      if (!permit)
        {
        // Serve an error page
        if (loadedConfiguration.denyMode == DenyMethod.ReturnError)
          {
          // Determine the response code to use
          if (loadedConfiguration.denyError == DenyError.Forbidden)
            {
            // Response.End below stops the pipeline so the resource is never served; in .NET 4.0
            // it does this by throwing ThreadAbortException.
            webContext.Response.StatusCode = 403;
            }
          else if (loadedConfiguration.denyError == DenyError.NotFound)
            {
            webContext.Response.StatusCode = 404;
            }
          else
            {
            // Unauthorized and any unlisted value both give 401.
            webContext.Response.StatusCode = 401;
            }

          // Attempt to remove the runtime description
          webContext.Response.StatusDescription = webContext.Response.StatusCode.ToString();

          // End this request and do not permit the data to be used
          webContext.Response.End();
          }

        // Abort the request
        else if (loadedConfiguration.denyMode == DenyMethod.AbortRequest)
          {
          // The exception leaves the event handler unhandled, so ASP.NET ends the request through
          // its error handling instead of serving the resource.
          throw new Exception("Request aborted");
          }

        // Just redirect to the login page
        else if (loadedConfiguration.denyMode == DenyMethod.RedirectToFormsLogin)
          {
          // Response.Redirect with one argument also ends the response, so later pipeline stages
          // do not run.
          webContext.Response.Redirect(System.Web.Security.FormsAuthentication.LoginUrl);
          }
        }
      }


    /// <summary>
    /// Get the application-relative path portion of a supplied Internet Request, in a standard format ("/virtualDirectory/file.html").
    /// </summary>

    /// <param name="requestContext">
    /// The current HttpContext for this request.
    /// </param>

    /// <returns>
    /// The path relative to the specified virtual directory URL.
    /// </returns>
    private string GetApplicationRelativeRequestPath(HttpContext requestContext)
      {
      // Strips the application path without its trailing slash. With ApplicationPath "/app",
      // AbsolutePath "/app/docs/" gives "/docs/", trimmed below to "/docs"; AbsolutePath "/app"
      // gives "" and becomes "/". At the root ("/"), "/docs" keeps its leading slash.
      string relativePath = requestContext.Request.Url.AbsolutePath.Substring(requestContext.Request.ApplicationPath.TrimEnd('/').Length);

      // Use the root path when nothing is left
      if (string.IsNullOrEmpty(relativePath))
        {
        relativePath = "/";
        }

      // Remove a trailing slash
      else if ((relativePath.Length > 1) && (relativePath[relativePath.Length - 1] == '/'))
        {
        // The Length > 1 test keeps the root "/" intact.
        relativePath = relativePath.Substring(0, relativePath.Length - 1);
        }

      return relativePath;
      }


    /// <summary>
    /// Check if the Request originated from a local IP address.
    /// </summary>

    /// <param name="ipSecurityConfig">
    /// A loaded and current section of the configuration.
    /// </param>

    /// <param name="webRequest">
    /// An HTTP request.
    /// </param>

    /// <returns>
    /// True if the request originated locally, false otherwise
    /// </returns>
    private bool IsRequestIpLocalOrPermitted(ConfigurationSection ipSecurityConfig, HttpRequest webRequest)
      {
      IPAddress clientIp;

      // Return locally if the core HTTP architecture has deemed it locally
      bool originatedLocally = webRequest.IsLocal;

      // Fall back on checking the whitelisted list
      if (!originatedLocally)
        {
        // UserHostAddress may be null or not an address; TryParse then fails and the request is
        // denied.
        if (IPAddress.TryParse(webRequest.UserHostAddress, out clientIp))
          {
          // Cast to IEnumerable<IpElement>
          IpElement whiteListedDevice =
            ipSecurityConfig.additionalLocalIps.Cast<IpElement>().FirstOrDefault(x => x.IP.Equals(clientIp));

          // Ooh, got one
          if (whiteListedDevice != null)
            {
            // IPAddress.Equals compares the address family as well as the bytes, so an IPv4 entry
            // does not match the same client seen as an IPv4-mapped IPv6 address.
            originatedLocally = true;
            }
          }

        // Couldn't even parse the address; so deny it
        else
          {
          Trace.TraceWarning("Could not parse client IP address {0}; denying access", webRequest.UserHostAddress);
          }
        }

      // True when IsLocal holds (loopback or the server's own address) or the parsed client
      // address is listed in additionalLocalIps.
      return originatedLocally;
      }

    }
  }
