/*
 * Init-only theme data: a version, company id and name, and string-keyed uint colors. Strings
 * default to empty and Colors to an empty dictionary.
 */
using System.Collections.Generic;

namespace RalsaTia.Core.Branding
{
    /// <summary>Firmen-Theme: Version, Firma und Farben.</summary>
    public sealed class CompanyThemeData
    {
        public int Version { get; init; }
        public string CompanyId { get; init; } = "";
        public string CompanyName { get; init; } = "";
        public IReadOnlyDictionary<string, uint> Colors { get; init; } = new Dictionary<string, uint>();
    }
}
