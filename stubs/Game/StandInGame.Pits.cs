// Stand-in for the host game's level hazards: a pit cut into a room's floor, deadly (a death-pit trigger) or a plain measured drop.
using UnityEngine;
using UnityEngine.AI;

public static partial class StandInGame
{
    // A pit of size (x, z) centred on a floor point. The floor and the walkable area (keeping the level's 0.3 m margin)
    // lose the hole; walls line it down to a floor `depth` below. A deadly pit is filled up to floor level with a
    // death-pit HurtCollider trigger on the "Triggers" layer; otherwise it is only a drop.
    public static void AddPit(Vector3 center, Vector2 size, float depth = 3f, bool deadly = true)
    {
        Boot();
        var level = LevelGenerator.Instance;
        var hole = new Bounds(center, new Vector3(size.x, 0f, size.y));
        foreach (var floor in Object.FindObjectsOfType<BoxCollider>())
        {
            var b = floor.bounds;
            if (floor.name != "Floor" || Mathf.Abs(b.max.y - center.y) > 0.05f
                || b.max.x <= hole.min.x || b.min.x >= hole.max.x || b.max.z <= hole.min.z || b.min.z >= hole.max.z) continue;
            Object.DestroyImmediate(floor.gameObject);
            foreach (var part in NavMesh.Around(b, hole)) level.AddBox("Floor", part.center, part.size);
        }
        NavMesh.CutWalkableArea(center, new Vector2(size.x + 0.6f, size.y + 0.6f));
        var lining = new Bounds(center + Vector3.down * (depth * 0.5f), new Vector3(size.x + 1f, depth, size.y + 1f));
        foreach (var wall in NavMesh.Around(lining, hole)) level.AddBox("Pit Wall", wall.center, wall.size);
        level.AddBox("Pit Floor", center + Vector3.down * (depth + 0.5f), new Vector3(size.x, 1f, size.y));

        if (!deadly) return;
        var pit = new GameObject("Death Pit") { layer = LayerMask.NameToLayer("Triggers") };
        pit.transform.position = center + Vector3.down * (depth * 0.5f);
        var trigger = pit.AddComponent<BoxCollider>();
        trigger.size = new Vector3(size.x, depth, size.y);
        trigger.isTrigger = true;
        var hurt = pit.AddComponent<HurtCollider>();
        hurt.deathPit = hurt.playerKill = hurt.enemyKill = true;
        hurt.enemyLogic = true;
    }
}
