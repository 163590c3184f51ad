/*
 * Loads an XML string and turns its root element into context tokens under a base token name
 * through TokenUtil.GenerateJsonTokens.
 */
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Logging;
using PlantAnApp.Lib.Helpers.Json;
using System.Xml;
using System.Web.UI;

namespace SelteRo.Common.Actions.Parsing
{
    public class ParseXmlIntoTokens : IActionImpl
    {
        [ActionParameter(ApplyTokens = true)]
        public string Xml { get; set; }

        [ActionParameter(IsOutputToken = true)]
        public string BaseTokenName { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            // The base name is required, so an empty one fails before the XML is read.
            if (string.IsNullOrEmpty(BaseTokenName))
            {
                throw new InternalException("No Base TokenName was given.");
            }

            var document = new XmlDocument();
            // With no resolver, external resources that the document references, such as DTDs or
            // external entities, are not fetched.
            document.XmlResolver = null;
            document.LoadXml(Xml);

            TokenUtil.GenerateJsonTokens(context, document.DocumentElement, BaseTokenName);
            
            return null;
        }
    }
}
