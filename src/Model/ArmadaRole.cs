using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Quatezo.Common.Model
{
    public class ArmadaRole
    {
        public ArmadaRole(JObject role)
        {
            var permissions = role["permissions"] as JObject;
            this.Permissions = permissions?.ToObject<Dictionary<string, string>>();
        }

        /// <summary>
        /// Permission values by subject, e.g. "sie_data_files" -> "view"; null when the role has none.
        /// </summary>
        public Dictionary<string, string> Permissions { get; private set; }
    }
}
