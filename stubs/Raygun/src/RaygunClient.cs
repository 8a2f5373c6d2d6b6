// Stand-in for Mindscape.Raygun4Net (not the vendor's library): the crash-report service is not to be
// had here, so the client keeps nothing and sends nothing.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mindscape.Raygun4Net
{
    public class RaygunClient
    {
        public RaygunClient(string apiKey)
        {
        }

        public void Send(Exception exception, IList<string> tags, IDictionary userCustomData)
        {
        }
    }
}
