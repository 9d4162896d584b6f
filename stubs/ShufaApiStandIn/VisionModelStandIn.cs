// TEMPORARY: issue 6 replaces this file.
// Stand-in for the OpenAI-style vision model (/v1/chat/completions); until issue 6 lands it answers 501.

using System.Net;

namespace ShufaApiStandIn;

internal static class VisionModelStandIn
{
    public static void Handle(HttpListenerContext context)
    {
        StandInServer.WriteError(context.Response, 501, "not yet");
    }
}
