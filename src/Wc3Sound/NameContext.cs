/*
 * Holds six string-to-string lookup tables for unit, race and ability names; it has no methods, so
 * whatever code fills it decides what the keys and values are.
 */
using System;
using System.Collections.Generic;

namespace Wc3Sound
{
    /// 单位、种族、技能名称的查找表
    internal sealed class NameContext
    {
        public Dictionary<string, string> UnitByCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> UnitBySoundSet = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> UnitByDir = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> RaceBySoundSet = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> RaceByDir = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unlike the other five tables, this one compares keys case-sensitively, so two English
        /// names that differ only in case are separate keys.
        /// </summary>
        public Dictionary<string, string> AbilityByEnglish = new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
