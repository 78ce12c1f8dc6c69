using System.Collections.Generic;
using Newtonsoft.Json;

namespace Oxide.Plugins
{
    // Ignite's own Oxide plugin. Ignite puts it in oxide/plugins of a server that runs with Oxide and
    // reads and acts on the server's entities through the two console commands it adds, over RCON.
    // Neither answers a player's client: only the server console and RCON run them.
    [Info("Ignite Entities", "Ignite", "1.0.0")]
    [Description("Lists the entities players own for Ignite, and destroys the ones it names.")]
    public class IgniteEntities : RustPlugin
    {
        // ignite.entities: every entity a player owns, as a JSON array.
        [ConsoleCommand("ignite.entities")]
        private void ListEntities(ConsoleSystem.Arg arg)
        {
            // A player's client sets Connection and gets no reply at all.
            if (arg.Connection != null) return;

            var rows = new List<Dictionary<string, object>>();
            foreach (var networkable in BaseNetworkable.serverEntities)
            {
                var entity = networkable as BaseEntity;
                // Skips anything that is not a BaseEntity, has no network id to report, or has
                // OwnerID 0, meaning no owner.
                if (entity == null || entity.net == null || entity.OwnerID == 0UL) continue;

                var owner = covalence.Players.FindPlayerById(entity.OwnerID.ToString());
                var position = entity.transform.position;
                var combat = entity as BaseCombatEntity;
                // Id stays a string because the reader accepts it only as a JSON string, and a
                // ulong can exceed what a double holds exactly.
                rows.Add(new Dictionary<string, object>
                {
                    ["Id"] = entity.net.ID.Value.ToString(),
                    ["Prefab"] = entity.ShortPrefabName,
                    ["Type"] = entity.GetType().Name,
                    ["OwnerId"] = entity.OwnerID.ToString(),
                    ["OwnerName"] = owner != null ? owner.Name : null,
                    ["X"] = position.x,
                    ["Y"] = position.y,
                    ["Z"] = position.z,
                    ["Health"] = combat != null ? (object)combat.health : null
                });
            }

            arg.ReplyWith(JsonConvert.SerializeObject(rows));
        }

        // ignite.kill <id> [<id> ...]: destroys the entities named by their network ids and answers how
        // many it destroyed.
        [ConsoleCommand("ignite.kill")]
        private void KillEntities(ConsoleSystem.Arg arg)
        {
            if (arg.Connection != null) return;

            var killed = 0;
            // Args is null when no ids are given, and the answer is then 0.
            var ids = arg.Args ?? new string[0];
            foreach (var text in ids)
            {
                ulong id;
                if (!ulong.TryParse(text, out id)) continue;

                var entity = BaseNetworkable.serverEntities.Find(new NetworkableId(id)) as BaseEntity;
                // Unknown or already destroyed ids are skipped, so a repeated id is counted once.
                if (entity == null || entity.IsDestroyed) continue;

                entity.Kill();
                killed++;
            }

            arg.ReplyWith(killed.ToString());
        }
    }
}
