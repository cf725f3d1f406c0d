/*
 * Scores how dangerous it is to push something horizontally from a foot position by stepping
 * forward and probing the ground. Evaluate walks in 0.65 steps up to the reach and returns nothing
 * on a wall hit. Otherwise it returns the first hazard confirmed by a side sample, with a score
 * and the last safe point. A default Push, with a score of 0, means no hazard. Risk rates one
 * spot: a death pit scores 3, no floor 2, drops under 1.5 score 0, and others score half the drop,
 * at most 2.
 */
using System.Linq;
using UnityEngine;

namespace RepoEnemyMod;

public static class EchoHazards
{
    public readonly struct Push
    {
        public readonly float Score;
        public readonly Vector3 Edge, Direction;
        public Push(float score, Vector3 edge, Vector3 direction) { Score = score; Edge = edge; Direction = direction; }
    }

    public static Push Evaluate(Vector3 feet, Vector3 direction, float reach = 3.25f)
    {
        direction.y = 0f;
        // The start needs a floor within 0.6 vertically, otherwise nothing is scored.
        if (direction.sqrMagnitude < 0.01f || !Floor(feet, out Vector3 floor) || Mathf.Abs(floor.y - feet.y) > 0.6f)
            return default;
        direction.Normalize();
        LayerMask solid = LayerMask.GetMask("Default", "PhysGrabObjectHinge");
        Vector3 side = Vector3.Cross(Vector3.up, direction) * 0.25f;
        Vector3 lastSafe = feet;

        // Stop before a wall and look only along the path being entered.
        for (float distance = 0.65f; distance <= reach + 0.01f; distance += 0.65f)
        {
            Vector3 destination = feet + direction * distance;
            // A sphere cast at 0.8 height checks the whole path up to this sample, so walls
            // anywhere before it end the search.
            if (Physics.SphereCast(feet + Vector3.up * 0.8f, 0.25f, direction, out _, distance, solid, QueryTriggerInteraction.Ignore)) return default;
            float center = Risk(destination), leftSide = Risk(destination + side), rightSide = Risk(destination - side);
            // A hazard counts only when a lateral sample confirms it.
            if (center > 0f && (leftSide > 0f || rightSide > 0f))
                return new Push(center * (1.4f - distance * 0.15f), lastSafe, direction);
            lastSafe = destination;
        }
        return default;
    }

    public static bool Floor(Vector3 feet, out Vector3 floor)
    {
        LayerMask terrain = LayerMask.GetMask("Default");
        bool found = Physics.Raycast(feet + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 6f, terrain, QueryTriggerInteraction.Ignore);
        floor = found ? hit.point : feet;
        return found;
    }

    private static float Risk(Vector3 feet)
    {
        Vector3 top = feet + Vector3.up * 0.5f;
        bool solid = Physics.Raycast(top, Vector3.down, out RaycastHit floor, 6f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
        // A death-pit trigger counts only when there is no floor or it lies no more than 0.05
        // beyond the floor hit.
        bool pit = Physics.RaycastAll(top, Vector3.down, 6f, LayerMask.GetMask("Triggers"), QueryTriggerInteraction.Collide)
            .Any(h => (!solid || h.distance <= floor.distance + 0.05f) && h.collider.GetComponentInParent<HurtCollider>()?.deathPit == true);
        if (pit) return 3f;
        if (!solid) return 2f;
        float drop = feet.y - floor.point.y;
        // A drop of 3 scores 1.5, and drops of 4 or more hit the cap of 2.
        return drop < 1.5f ? 0f : Mathf.Min(2f, drop / 2f);
    }
}
