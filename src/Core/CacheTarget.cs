/*
 * Resolves an admin's player query to a cache owner and returns either an error message or an
 * empty string with owner set. A numeric ID is tried first, then a case-insensitive name match
 * that must be unique.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProvisioningCache.Core
{
    public static class CacheTarget
    {
        public static string Resolve(string query, IReadOnlyDictionary<long, string> owners, out long owner)
        {
            owner = 0;
            query = (query ?? "").Trim();
            if (query.Length >= 2 && (query[0] == '"' || query[0] == '\''))
            {
                // Quotes are stripped only when both ends match, so 'Bob' becomes Bob but 'Bob
                // stays unchanged.
                if (query[query.Length - 1] == query[0]) query = query.Substring(1, query.Length - 2);
            }
            if (query.Length == 0) return "Specify a player name or character ID.";
            long parsed;
            // A number that matches no owner falls through to name matching.
            if (long.TryParse(query, out parsed) && parsed != 0 && owners.ContainsKey(parsed)) { owner = parsed; return ""; }
            var matches = owners.Where(p => p.Key != 0 && string.Equals(p.Value, query, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length == 0) return "No cache account found for that player.";
            if (matches.Length > 1) return "Several cache owners have that name. Use their character ID from cache_admin.";
            owner = matches[0].Key; return "";
        }
    }
}
