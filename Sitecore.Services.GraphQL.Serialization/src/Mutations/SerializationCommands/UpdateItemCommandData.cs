/*
 * One update sub-command: its kind plus raw JSON data, which the concrete sub-command converts
 * itself.
 */
using Newtonsoft.Json.Linq;
using Sitecore.DevEx.Serialization.Execution;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands
{
    internal class UpdateItemCommandData
    {
        public ItemUpdateCommands Command { get; set; }
        public JToken Data { get; set; }
    }
}
