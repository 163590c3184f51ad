/*
 * Variant of the basic API-call action whose only change is the client it creates: the factory
 * override returns an InModuleMivovoApiCall client, and Init and Execute are inherited.
 */
using SelteRo.Common.Actions.ClientActions;
using SelteRo.Common.Lib;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using BasicMivovoApiCallClient = SelteRo.Common.Actions.ClientActions.BasicMivovoApiCall;
using InModuleMivovoApiCallClient = SelteRo.Common.Actions.ClientActions.InModuleMivovoApiCall;

namespace SelteRo.Common.Actions
{
    public class InModuleMivovoApiCall : BasicMivovoApiCall
    {
        protected override BasicMivovoApiCallClient CreateClientAction()
        {
            return new InModuleMivovoApiCallClient();
        }
    }
}
