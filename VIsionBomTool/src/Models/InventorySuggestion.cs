/*
 * Describes one inventory entry offered as a search candidate. The six DataMember fields are the
 * only serialized state, and Create is the one place that fills the derived fields: category,
 * upper-case code and name, and the combined search text. Create first turns null text into empty
 * strings, so every derived key is non-null.
 */
using System.Runtime.Serialization;
using VIsionBomTool.Services;

namespace VIsionBomTool.Models
{
    /// <summary>
    /// 存货档案中的一条（检索候选）。只有 DataMember 字段进本地缓存，其余由 Create 重建。
    /// </summary>
    [DataContract]
    public sealed class InventorySuggestion
    {
        [DataMember(Name = "code", Order = 0)]
        public string InvCode { get; set; }

        [DataMember(Name = "name", Order = 1)]
        public string InvName { get; set; }

        [DataMember(Name = "std", Order = 2)]
        public string InvStd { get; set; }

        /// <summary>规格说明。</summary>
        [DataMember(Name = "spec", Order = 3)]
        public string SpecNote { get; set; }

        [DataMember(Name = "brand", Order = 4)]
        public string Brand { get; set; }

        [DataMember(Name = "cost", Order = 5)]
        public decimal LatestCost { get; set; }

        /// <summary>存货大类：编码第一个「-」之前的部分。</summary>
        public string Category { get; set; }

        /// <summary>
        /// Invariant upper-case copy of InvCode, filled only by Create and not serialized.
        /// </summary>
        public string CodeUpper { get; set; }

        public string NameUpper { get; set; }

        /// <summary>编码、名称、规格型号与规格说明以空格相连后的大写形式。</summary>
        public string SearchUpper { get; set; }

        /// <summary>从检索添加时的数量，与手工新增行一致。</summary>
        public decimal DefaultQuantity
        {
            // A fixed 1 computed on each read rather than stored, so it never reaches the cache.
            get { return 1m; }
        }

        /// <summary>
        /// Overload for callers without a brand; it passes an empty brand to the full Create.
        /// </summary>
        public static InventorySuggestion Create(string code, string name, string std, string spec, decimal cost)
        {
            return Create(code, name, std, spec, string.Empty, cost);
        }

        public static InventorySuggestion Create(string code, string name, string std, string spec, string brand, decimal cost)
        {
            // Nulls become empty here so the concatenation and ToUpperInvariant below never throw
            // on null text.
            code = code ?? string.Empty;
            name = name ?? string.Empty;
            std = std ?? string.Empty;
            spec = spec ?? string.Empty;
            // Example: code "a-1", name "bolt", empty std and spec "m6" give SearchUpper "A-1 BOLT
            // M6", with a double space where std is empty; Brand and cost take no part in any
            // search key.
            return new InventorySuggestion
            {
                InvCode = code,
                InvName = name,
                InvStd = std,
                SpecNote = spec,
                Brand = brand ?? string.Empty,
                LatestCost = cost,
                Category = U8InventoryService.GetCategory(code),
                CodeUpper = code.ToUpperInvariant(),
                NameUpper = name.ToUpperInvariant(),
                SearchUpper = (code + " " + name + " " + std + " " + spec).ToUpperInvariant()
            };
        }
    }
}
