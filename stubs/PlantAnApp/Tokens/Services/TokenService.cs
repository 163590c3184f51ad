// Stand-in for the application framework's token service (PlantAnApp): tokenizes text outside of
// a workflow run, so only the tokens of the current request's portal are replaced.
using DotNetNuke.Entities.Portals;
using SelteRo.Common;

namespace PlantAnApp.Tokens.Services
{
    public interface ITokenService
    {
        string Tokenize(string text);
    }

    public class TokenService : ITokenService
    {
        public string Tokenize(string text)
        {
            return TokenUtil.Tokenize(text, new TokenParameters { Portal = PortalController.Instance.GetCurrentSettings() as PortalSettings });
        }
    }
}
