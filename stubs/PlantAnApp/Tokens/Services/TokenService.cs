// Stand-in for the application framework's token service (PlantAnApp): tokenizes text outside of
// a workflow run, so only tokens known without a context are replaced.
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
            return TokenUtil.Tokenize(text, new TokenParameters());
        }
    }
}
