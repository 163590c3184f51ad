// Stand-in for the shared services library's site globals service (SelteRo.Common2); its callers
// here use none of its members.
namespace SelteRo.Common2.Services.Dnn
{
    public interface IGlobalsService
    {
    }

    public class GlobalsService : IGlobalsService
    {
    }
}
