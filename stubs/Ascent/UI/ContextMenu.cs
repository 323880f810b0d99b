// Stand-in for the game's UI model (no drawing): the right-click menu of an agent on a target, made of
// the orders every TaskDec's worker offers.
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Dec;

namespace Ascent.UI
{
    public static partial class ContextMenu
    {
        public static List<ButtonData> For(Agent agent, Entity target)
        {
            var list = new List<ButtonData>();
            if (agent == null || target == null) return list;
            var decs = (Database<TaskDec>.List ?? System.Array.Empty<TaskDec>()).OrderBy(d => d.ContextMenuOrder);
            foreach (var dec in decs)
            {
                if (dec.TaskWorker == null) continue;
                if (!dec.CanTargetSelf && ReferenceEquals(agent, target)) continue;
                if (!dec.AllowDrafted && (agent.Combat?.IsDrafted ?? false)) continue;
                var got = dec.TaskWorker.GetContextActionsFor(agent, target);
                if (got != null) list.AddRange(got.Where(b => b != null));
            }
            return list;
        }
    }
}
