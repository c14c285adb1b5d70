// The recipe panel's name-search predicate as a pure function: an empty query
// matches everything; otherwise the folded name must contain the folded query.
using System;

namespace IxraRio.Core
{
    public static class RecipeSearch
    {
        /// <summary>
        /// The query must already be folded by the caller. Only the name is folded here, once per
        /// call.
        /// </summary>
        public static bool Matches(string name, string folded)
        {
            return String.IsNullOrEmpty(folded)
                || (!String.IsNullOrEmpty(name)
                    && TeleportMarkerStore.Fold(name).Contains(folded));
        }
    }
}
