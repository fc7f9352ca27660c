using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Quatezo.Common.Utilities.JSON
{
    public static class JsonExtensions
    {
        /// <summary>
        /// Gives the string value of a property; InvalidDataException when it is missing or not a string.
        /// </summary>
        public static string RequireString(this JObject obj, string name)
        {
            var token = obj[name];
            if (token == null || token.Type != JTokenType.String)
                throw new InvalidDataException(String.Format("Property '{0}' is missing or not a string", name));
            return (string) token;
        }
    }
}
