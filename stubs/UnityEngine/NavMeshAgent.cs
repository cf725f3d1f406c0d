// Stand-in for UnityEngine.AI's NavMeshAgent: it plans on the stand-in NavMesh and reports the velocity it wants; it never moves the transform.
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f, acceleration = 8f, angularSpeed = 120f, stoppingDistance, radius = .5f, height = 2f, baseOffset;
        public bool autoTraverseOffMeshLink = true, updatePosition = true, updateRotation = true, isStopped;
        [System.NonSerialized] readonly NavMeshPath path = new();
        [System.NonSerialized] Vector3 destination;
        [System.NonSerialized] bool hasPath;

        // The agent stands where its transform is; with updatePosition the set position moves the transform.
        public Vector3 nextPosition
        {
            get => transform.position;
            set { if (updatePosition) transform.position = value; }
        }
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, .6f, NavMesh.AllAreas);
        public bool pathPending => false;
        public bool isPathStale => false;
        public NavMeshPathStatus pathStatus => hasPath ? path.status : NavMeshPathStatus.PathInvalid;

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out var hit, .6f, NavMesh.AllAreas)) return false;
            if (updatePosition) transform.position = hit.position;
            ResetPath();
            return true;
        }
        public void ResetPath() { hasPath = false; path.corners = new Vector3[0]; }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) =>
            isOnNavMesh && NavMesh.CalculatePath(transform.position, targetPosition, NavMesh.AllAreas, path);
        public bool SetDestination(Vector3 target)
        {
            if (!CalculatePath(target, path)) { ResetPath(); return false; }
            destination = path.corners[^1]; hasPath = true;
            return true;
        }

        // Toward the next corner of a path replanned from where the agent stands, at speed; zero when stopped or arrived.
        public Vector3 desiredVelocity
        {
            get
            {
                if (!hasPath || isStopped || !isOnNavMesh) return Vector3.zero;
                var here = transform.position;
                var flat = destination - here; flat.y = 0f;
                if (flat.magnitude <= Mathf.Max(stoppingDistance, .05f)) return Vector3.zero;
                if (NavMesh.CalculatePath(here, destination, NavMesh.AllAreas, path) && path.corners.Length > 1)
                    foreach (var corner in path.corners)
                    {
                        var to = corner - here; to.y = 0f;
                        if (to.magnitude > .05f) return to.normalized * speed;
                    }
                return flat.normalized * speed;
            }
        }
    }
}
