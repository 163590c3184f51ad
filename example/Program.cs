using System;
using System.IO;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Example
{
    /// <summary>
    /// Runs one workflow file: builds the context from its site and tokens, runs its actions as
    /// the engine does, and prints the result, the tokens and the entity lists.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var workflow = (SettingsDictionary)ValueConverter.FromJson(File.ReadAllText(args.Length > 0 ? args[0] : "workflow.json"));
            var context = new ActionContext();
            foreach (var token in workflow.GetValue("Tokens", new SettingsDictionary()))
            {
                context[token.Key] = token.Value;
            }

            var query = workflow.GetValue<string>("QueryString");
            if (query != null)
            {
                HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", query), new HttpResponse(new StringWriter()));
            }

            try
            {
                var result = workflow.GetValue<ActionEvent>("Actions").Execute(context);
                Console.WriteLine("Result: " + (result == null ? "none" : result.GetType().Name + " " + JsonConvert.SerializeObject(result)));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
            finally
            {
                Print(context);
            }

            return 0;
        }

        private static void Print(ActionContext context)
        {
            Console.WriteLine("Tokens:");
            foreach (var token in context.DataStore.OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase))
            {
                Console.WriteLine("  [" + token.Key + "] = " + token.Value);
            }

            Console.WriteLine("Entity lists:");
            foreach (var list in context.Entities)
            {
                var rows = list.Value.Select(entity => entity.Fields.ToDictionary(f => f.Key, f => f.Value?.ValueObj));
                Console.WriteLine("  " + list.Key + " = " + JsonConvert.SerializeObject(rows));
            }

            Console.WriteLine("Log:");
            foreach (var entry in context.LogEntries)
            {
                Console.WriteLine("  " + entry.Key + ": " + entry.Value);
            }
        }
    }
}
