/*
 * Tells a world the server sent for this site from any other world: a server's world carries its
 * revision (the schema field every authority world has), and the site id it answers for. The
 * bootstrap presents nothing before the first world that passes.
 */
using Newtonsoft.Json.Linq;

namespace Torlavex.Net
{
    /// <summary>Fields every world the authority sends carries.</summary>
    public static class KnownServerState
    {
        /// <summary>The world's revision: present in every server world, absent from a world built on the device.</summary>
        public const string SchemaField = "revision";
    }

    /// <summary>Fields that say whom a response is for.</summary>
    public static class IdentityField
    {
        /// <summary>The site a response answers for.</summary>
        public const string ResponseSiteId = "siteId";
    }

    /// <summary>Reads identity fields of a response.</summary>
    public static class IdentityGuard
    {
        /// <summary>The default project, which a response without a site id answers for (as WorldSession.Accept reads a reply).</summary>
        public const string DefaultSiteId = "pacific-flight";

        /// <summary>
        /// The text of an identity field: a string value as it stands, a number or boolean in its
        /// JSON form. A missing or null site id reads as the default project; any other missing
        /// field reads as null.
        /// </summary>
        public static string ResponseText(JObject response, string field)
        {
            var value = response?[field];
            if (value == null || value.Type == JTokenType.Null)
                return field == IdentityField.ResponseSiteId ? DefaultSiteId : null;
            return value.Type == JTokenType.String ? (string)value : value.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
