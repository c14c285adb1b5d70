using System;
using System.Collections.Generic;

namespace IxraRio.Core
{
    /// <summary>
    /// Pure model for the per-container pull filter: which items a container hoist may MOVE OUT.
    /// Yaml schema, ITEM GROUPS and a per-container exclude/includeOverride table. A container
    /// with no rules behaves exactly as before. No Unity dependency.
    /// </summary>
    public sealed class PullRules
    {
        private const string ExcludeKey = "exclude";
        private const string IncludeKey = "includeOverride";
        private const string GroupsKey = "groups";

        // The per-container rule shape: which group/item names to exclude outright, and which of those to
        // keep after all (an include override always wins over an exclude). Class, not struct: the
        // dictionary member never copies.
        private sealed class ContainerRule
        {
            public readonly List<string> Exclude = new List<string>();
            public readonly List<string> IncludeOverride = new List<string>();
        }

        public int ContainerRuleCount => _containers.Count;
        public int GroupCount => _groups.Count;

        // group name -> member item prefab names
        private readonly Dictionary<string, HashSet<string>> _groups =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        // container prefab -> its rule
        private readonly Dictionary<string, ContainerRule> _containers =
            new Dictionary<string, ContainerRule>(StringComparer.Ordinal);

        // invalidated whenever the rules change; keyed by container then item
        private readonly Dictionary<string, Dictionary<string, bool>> _memo =
            new Dictionary<string, Dictionary<string, bool>>(StringComparer.Ordinal);

        // The item's known stock groups, so a rule names a group without spelling it out.
        // Empty when the embedder has not supplied them.
        private Dictionary<string, HashSet<string>> _predefined =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        public readonly List<string> Warnings = new List<string>();

        public static PullRules Empty() => new PullRules();

        /// <summary>groups: name -> [item prefabs]; containers: PREFAB -&gt; { exclude: [...], includeOverride: [...] }.</summary>
        public static PullRules FromYaml(string yaml)
        {
            var rules = new PullRules();
            // Every top-level key except "groups" is taken as a container prefab. A repeated key
            // replaces the earlier rule.
            foreach (var kv in MiniYaml.Parse(yaml))
            {
                if (kv.Key == GroupsKey)
                {
                    if (kv.Value is Dictionary<string, object> groups)
                    {
                        foreach (var g in groups)
                        {
                            var members = new HashSet<string>(StringComparer.Ordinal);
                            // A group whose value is not a list still gets registered, as an empty
                            // group.
                            if (g.Value is List<string> list) foreach (var item in list) members.Add(item);
                            else if (g.Value != null) rules.Warnings.Add($"group '{g.Key}' should be a list of item prefab names");
                            rules._groups[g.Key] = members;
                        }
                    }
                    else if (kv.Value != null) rules.Warnings.Add("'groups' should be a mapping of group name -> list");
                    continue;
                }

                // A container with a null or malformed value still gets an empty rule. It allows
                // every item but still counts in ContainerRuleCount.
                var rule = new ContainerRule();
                if (kv.Value is Dictionary<string, object> fields)
                {
                    foreach (var f in fields)
                    {
                        List<string> target;
                        if (f.Key == ExcludeKey) target = rule.Exclude;
                        else if (f.Key == IncludeKey) target = rule.IncludeOverride;
                        else { rules.Warnings.Add($"'{kv.Key}': unknown field '{f.Key}' (expected {ExcludeKey} / {IncludeKey})"); continue; }

                        if (f.Value is List<string> list) target.AddRange(list);
                        else if (f.Value is string s) target.Add(s); // be forgiving about a bare single value
                    }
                }
                else if (kv.Value != null) rules.Warnings.Add($"'{kv.Key}' should contain {ExcludeKey} / {IncludeKey} lists");

                rules._containers[kv.Key] = rule;
            }
            return rules;
        }

        /// <summary>The embedder supplies the item's known stock groups (name -&gt; item prefab names).</summary>
        public void SetPredefinedGroups(Dictionary<string, HashSet<string>> groups)
        {
            _predefined = groups ?? new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // Cached verdicts can depend on the stock groups, so they are discarded here.
            _memo.Clear();
        }

        /// <summary>May items of <paramref name="itemPrefab"/> be moved OUT of a container of
        /// <paramref name="containerPrefab"/>? Containers without rules, and calls with a null name,
        /// always allow.</summary>
        public bool CanPull(string containerPrefab, string itemPrefab)
        {
            if (containerPrefab == null || itemPrefab == null) return true;
            if (!_containers.TryGetValue(containerPrefab, out var rule)) return true;

            // Verdicts are memoized per container and item. Only SetPredefinedGroups clears them,
            // since the groups and containers are fixed once FromYaml returns.
            if (!_memo.TryGetValue(containerPrefab, out var perItem))
            {
                perItem = new Dictionary<string, bool>(StringComparer.Ordinal);
                _memo[containerPrefab] = perItem;
            }
            if (perItem.TryGetValue(itemPrefab, out var cached)) return cached;

            var allowed = Evaluate(rule, itemPrefab);
            perItem[itemPrefab] = allowed;
            return allowed;
        }

        private bool Evaluate(ContainerRule rule, string itemPrefab)
        {
            // An include override always wins over an exclude.
            foreach (var entry in rule.IncludeOverride)
                if (Matches(entry, itemPrefab)) return true;

            foreach (var entry in rule.Exclude)
                if (Matches(entry, itemPrefab)) return false;

            return true;
        }

        private bool Matches(string entry, string itemPrefab)
        {
            // An entry counts as matching if it is the exact item name, a YAML group containing
            // the item, or a stock group containing it, checked in that order.
            if (string.Equals(entry, itemPrefab, StringComparison.Ordinal)) return true;
            if (_groups.TryGetValue(entry, out var members) && members.Contains(itemPrefab)) return true;
            if (_predefined.TryGetValue(entry, out var stock) && stock.Contains(itemPrefab)) return true;
            return false;
        }
    }
}
