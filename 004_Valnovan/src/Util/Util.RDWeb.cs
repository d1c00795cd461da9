using System;
using System.Diagnostics;

namespace Valnovan
{
    internal static partial class Util
    {
        /// <summary>
        /// Records a failure of the RD Web sign-on service, with what it was doing, to the trace
        /// listeners of the web application.
        /// </summary>
        public static void LogRDWebException(Exception failure, string context)
        {
            Trace.TraceError("Valnovan RD Web:  {0} {1}:  {2}", failure.GetType().Name, context, failure);
        }
    }
}
