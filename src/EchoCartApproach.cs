/*
 * Computes where the Echo should stand to take a cart's handle, and a route there that goes around
 * the cart. BoundsOf merges the cart's solid colliders into one box. HandlePosition uses that box
 * to project a standing point outward toward the handle, then checks it against the navmesh, open
 * space and reach. Find builds a small graph from the motor position, that goal and a ring of
 * navmesh points around the box, and hands its cost matrix to CartApproachPath.Find. It then maps
 * the returned indices back to positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace RepoEnemyMod;

internal static class EchoCartApproach
{
    internal static bool BoundsOf(PhysGrabCart cart, out Bounds bounds)
    {
        Rigidbody body = cart.GetComponent<Rigidbody>();
        // Only enabled, non-trigger colliders on the cart's own rigidbody count, so triggers and
        // separately simulated pieces don't widen the box.
        Collider[] colliders = (from c in cart.GetComponentsInChildren<Collider>()
                                where c.enabled && !c.isTrigger && c.attachedRigidbody == body
                                select c).ToArray();
        bounds = default(Bounds);
        if (colliders.Length == 0)
        {
            return false;
        }
        // Seeding with the first collider keeps the default box's origin out of the result.
        bounds = colliders[0].bounds;
        foreach (Collider collider in colliders)
        {
            bounds.Encapsulate(collider.bounds);
        }
        return true;
    }

    internal static bool HandlePosition(EchoMotor motor, PhysGrabCart cart, out Vector3 goal)
    {
        goal = motor.transform.position;
        if (!BoundsOf(cart, out var bounds))
        {
            return false;
        }
        Vector3 handle = cart.cartGrabPoint ? cart.cartGrabPoint.position : cart.handlePoint.position;
        Vector3 direction = handle - bounds.center;
        direction.y = 0f;
        // If the handle sits almost over the centre, the cart's back direction is used instead.
        if (direction.sqrMagnitude < 0.01f)
        {
            direction = -cart.transform.forward;
        }
        direction.Normalize();
        // Reach is the box's extent along the direction: facing (1,0,0) with extents x=0.6 gives
        // 0.6, so the probe lands 1.4 from the centre.
        float reach = Mathf.Abs(direction.x) * bounds.extents.x + Mathf.Abs(direction.z) * bounds.extents.z;
        Vector3 probe = bounds.center + direction * (reach + 0.8f);
        probe.y = motor.transform.position.y;
        // The probe is at the motor's height and fails if no navmesh lies within 0.4 or the hit
        // differs in height by more than 0.4.
        if (!NavMesh.SamplePosition(probe, out var hit, 0.4f, NavMesh.AllAreas) || Mathf.Abs(hit.position.y - probe.y) > 0.4f)
        {
            return false;
        }
        Vector3 capsuleBottom = hit.position + Vector3.up * 0.4f;
        Vector3 capsuleTop = hit.position + Vector3.up * 1.45f;
        // The capsule spans 0.4 to 1.45 above the hit, and the motor's own colliders are ignored.
        bool blocked = Physics.OverlapCapsule(capsuleBottom, capsuleTop, 0.32f, EchoMotor.SolidMask, QueryTriggerInteraction.Ignore).Any(c => !c.transform.IsChildOf(motor.transform));
        if (blocked)
        {
            return false;
        }
        // A point one unit above the hit, roughly hand height, must be within 3.5 of the handle.
        if (Vector3.Distance(hit.position + Vector3.up, handle) > 3.5f)
        {
            return false;
        }
        goal = hit.position;
        return true;
    }

    internal static List<Vector3> Find(EchoMotor motor, PhysGrabCart cart, Vector3 goal)
    {
        if (!BoundsOf(cart, out var bounds))
        {
            return null;
        }
        // Indices 0 and 1 of the cost matrix are the start and the goal.
        List<Vector3> nodes = new List<Vector3>
        {
            motor.transform.position,
            goal
        };
        Vector3 center = bounds.center;
        center.y = goal.y;
        foreach (int dx in new[] { -1, 0, 1 })
        {
            foreach (int dz in new[] { -1, 0, 1 })
            {
                if (dx == 0 && dz == 0)
                {
                    continue;
                }
                // Eight points sit 0.65 beyond the box on each axis; any with no navmesh within
                // 0.35 are dropped, so there are 2 to 10 nodes.
                Vector3 position = center + new Vector3(dx * (bounds.extents.x + 0.65f), 0f, dz * (bounds.extents.z + 0.65f));
                if (NavMesh.SamplePosition(position, out var hit, 0.35f, NavMesh.AllAreas))
                {
                    nodes.Add(hit.position);
                }
            }
        }
        Func<Vector3, Vector3, bool> directLine = (a, b) =>
            !NavMesh.Raycast(a, b, out _, NavMesh.AllAreas) && motor.Clear(a, b, null);
        float[,] costs = new float[nodes.Count, nodes.Count];
        for (int j = 0; j < nodes.Count; j++)
        {
            for (int k = 0; k < nodes.Count; k++)
            {
                // Infinity marks a pair with no direct line; each direction is tested on its own.
                costs[j, k] = j == k ? 0f : !directLine(nodes[j], nodes[k]) ? float.PositiveInfinity : Vector3.Distance(nodes[j], nodes[k]);
            }
        }
        int[] order = CartApproachPath.Find(costs);
        return order?.Select(i => nodes[i]).ToList();
    }
}
