// Stand-in for the licensing server (Registrations.RegisterSerialNumber / StartTrial post to <base>/add and
// <base>/trial): every request under /licensing/ is refused, so no registration is ever issued. The refusal is a
// registration with its error and no token, under a success status, as the client reads one.
using System;
using System.Net;

namespace StandIn
{
    public static class LicensingRoutes
    {
        public static bool Handle(Server server, HttpListenerContext ctx)
        {
            if (!ctx.Request.Url.AbsolutePath.StartsWith("/licensing/", StringComparison.OrdinalIgnoreCase))
                return false;
            Server.Respond(ctx, 200, "{\"error\":\"Registration refused.\"}");
            return true;
        }
    }
}
