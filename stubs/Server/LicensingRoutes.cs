// Stand-in of the licensing API (/api/v1/login): it grants no licence, every login is refused with a
// 4xx {code, message} as the real API answers an unknown enterprise code. Not the real service.
using Newtonsoft.Json.Linq;

namespace Server
{
    public static class LicensingRoutes
    {
        public const string RefusedCode = "invalid_enterprise_code";

        public static void Map(ServerHost server)
        {
            server.Map("POST", "/api/v1/login", ctx =>
            {
                var request = JObject.Parse(ServerHost.ReadBody(ctx.Request));
                string code = (string)request["enterpriseCode"];
                if (string.IsNullOrWhiteSpace(code))
                    ServerHost.Json(ctx.Response, 400, new { code = "invalid_input", message = "Code entreprise manquant." });
                else
                    ServerHost.Json(ctx.Response, 401, new { code = RefusedCode, message = "Code entreprise « " + code + " » inconnu ou licence inactive." });
            });
        }
    }
}
