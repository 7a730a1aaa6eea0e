/*
 * Maps free-form leg criterion labels onto a fixed list of canonical names.
 * NormalizeToCanonicalName first looks for a case-insensitive exact match. If there is none, it
 * normalizes separators and whitespace and applies keyword rules in a fixed order, using the two
 * flags to choose between paired names, and returns null when no rule matches.
 * IsDependencyCriterion tells whether a canonical name is one of the leg-to-leg kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalvaRia.Specs
{
    public static class BBT_LegCriterionNameCatalog
    {
        public static readonly string[] CanonicalNames = new[]
        {
            "Delta",
            "Fixed Premium",
            "Premium Range",
            "Strike Offset",
            "Leg to Leg Strike Offset",
            "Leg to Leg Strike Offset Closest",
            "Leg to Leg Strike MaxOffset maxPrice",
            "Percentage (OTM)"
        };

        /// <summary>
        /// Lookups ignore case, so "delta" counts as an exact hit for "Delta".
        /// </summary>
        private static readonly HashSet<string> CanonicalSet = new(CanonicalNames, StringComparer.OrdinalIgnoreCase);

        public static bool IsDependencyCriterion(string? canonicalCriterionName)
        {
            if (string.IsNullOrWhiteSpace(canonicalCriterionName)) return false;
            var s = canonicalCriterionName.Trim();
            // This is a prefix test on the trimmed name: the three "Leg to Leg" names return true
            // and the other canonical names return false.
            return s.StartsWith("Leg to Leg", StringComparison.OrdinalIgnoreCase);
        }

        public static string? NormalizeToCanonicalName(string? rawCriterionName, bool hasDependLegReference, bool hasCriterionValue2)
        {
            if (string.IsNullOrWhiteSpace(rawCriterionName)) return null;

            var rawTrimmed = rawCriterionName.Trim();

            // 1) exakter Treffer
            if (CanonicalSet.Contains(rawTrimmed))
            {
                // Returns the catalog's own spelling, so "percentage (otm)" gives "Percentage
                // (OTM)".
                return CanonicalNames.First(n => string.Equals(n, rawTrimmed, StringComparison.OrdinalIgnoreCase));
            }

            // 2) Normalisieren (lowercase, "_"->" ", "-"->" ", whitespace compress)
            var norm = rawTrimmed;
            norm = norm.Replace('_', ' ');
            norm = norm.Replace('-', ' ');
            // Example: "Leg_to-Leg  Strike   Offset" becomes "Leg to Leg Strike Offset".
            norm = Regex.Replace(norm, "\\s+", " ").Trim();

            var lower = norm.ToLowerInvariant();

            // 3) Heuristik: erkenne typische LLM-Varianten
            if (lower == "delta" || lower.Contains("delta")) return "Delta";

            // This rule is checked before the strike rules, so a label containing "premium"
            // anywhere, such as "strike offset premium", maps to a premium name.
            if (lower == "premium" || lower == "prem" || lower.Contains("premium"))
            {
                // Wert-2 vorhanden => Range
                return hasCriterionValue2 ? "Premium Range" : "Fixed Premium";
            }

            // Strike Offset (nicht-depend): nur deutliche Strike-Offset-Nennungen.
            // Wichtig: NICHT jede Nennung von "offset" akzeptieren – sonst werden z.B. Delta-Labels faelschlich nach Strike Offset gemappt.
            if (lower == "strike offset" || lower == "strikeoffset" || lower == "strike offset points" || lower == "strikeoffsetpoints" || lower == "strike offset point" || lower == "strikedistance" || lower == "strike distance" || lower == "strike distance points" || lower == "strike offset pts" || lower == "strike offset points (leg)" || lower == "strike offset points (leg-to-leg)" || lower == "strike offset points (legtol eg)" || lower == "strike offset points (legt oleg)" || lower == "strike offset points (leg to leg)" || lower == "strike offset points (leg to leg strike offset)" || lower == "strike offset points (strike distance)" || lower == "strike offset points (strikeoffset)" || lower == "strike offset points (strikeoffsetpoints)" || lower == "strike offset points (strike offset)" || lower == "strike offset points (strike offset points)" || lower == "strike_offset_points")
            {
                // leg_reference/depends_on_leg gesetzt => Leg-to-Leg
                return hasDependLegReference ? "Leg to Leg Strike Offset" : "Strike Offset";
            }

            // These rules only see labels that were not exact hits. For instance, "leg to leg
            // strike offset (closest)" reaches this point and matches.
            if (lower.Contains("leg to leg") && lower.Contains("offset") && lower.Contains("closest"))
                return "Leg to Leg Strike Offset Closest";

            // The maxoffset exclusion is needed because "maxoffset" itself contains "offset".
            // Without it, "leg to leg strike maxoffset" would map here instead of to the MaxOffset
            // name.
            if (lower.Contains("leg to leg") && lower.Contains("offset") && !lower.Contains("closest") && !lower.Contains("maxoffset"))
                return "Leg to Leg Strike Offset";

            if (lower.Contains("leg to leg") && lower.Contains("maxoffset"))
                return "Leg to Leg Strike MaxOffset maxPrice";

            if (lower.Contains("otm") && lower.Contains("percentage"))
                return "Percentage (OTM)";

            // Labels such as "percentage" alone or "itm percentage" end here with null.
            return null;
        }
    }
}
