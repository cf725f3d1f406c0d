// Stand-in for the host game's grabbing: grabber, beam, grab objects, carts, hinges and static grab objects, written from the plug-in's calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// StandInGrab first releases whatever the grabber held, then holds the target at the given point.
/// Update keeps physGrabPoint on that point of the object and the puller point pullDistance ahead
/// of the view, with the distance clamped between 1 and grabRange. It releases when the object is
/// gone or the avatar is disabled or tumbling. A static grab object lists the grabber through
/// GrabLinkRPC. A physics object lists it directly and drops it once it stops grabbing.
/// PhysGrabObject applies mass and drag overrides while their timers run, then restores the
/// originals. Each physics step, PhysGrabCart counts valuables positioned inside its colliders'
/// combined bounds, and it stays active only while a player pulls it.
/// </summary>
public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool grabbed;
    public Transform grabbedObjectTransform;
    public StaticGrabObject grabbedStaticGrabObject;
    internal PhysGrabObject grabbedPhysGrabObject; // stand-in only
    public float grabRange = 4f, forceMax = 20f, springConstant = 0.9f, dampingConstant = 0.5f, grabStrength = 1f, forceConstant = 4f;
    public float physGrabForcesDisabledTimer;
    public Transform physGrabPoint;
    public Vector3 physGrabPointPullerPosition;
    Vector3 grabOffset;
    float pullDistance;

    Transform View => playerAvatar && playerAvatar.localCamera ? playerAvatar.localCamera.transform : transform;

    // stand-in only: the player grabs a static grab object (it links through GrabLinkRPC, as the game's beam does).
    public void StandInGrab(StaticGrabObject target, Vector3 point)
    {
        ReleaseObject(-1, 0f);
        Begin(target.colliderTransform ? target.colliderTransform : target.transform, point);
        var view = GetComponent<PhotonView>();
        if (!view || view.IsMine) grabbedStaticGrabObject = target;
        target.GrabLinkRPC(view ? view.ViewID : 0, new PhotonMessageInfo(view ? view.Owner : PhotonNetwork.LocalPlayer, view));
    }

    // stand-in only: the player grabs a physics object (a cart by its handle, a valuable, a door).
    public void StandInGrab(PhysGrabObject target, Vector3 point)
    {
        ReleaseObject(-1, 0f);
        Begin(target.transform, point);
        grabbedPhysGrabObject = target;
        if (!target.playerGrabbing.Contains(this)) target.playerGrabbing.Add(this);
    }

    void Begin(Transform target, Vector3 point)
    {
        grabbed = true;
        grabbedObjectTransform = target;
        grabOffset = target.InverseTransformPoint(point);
        pullDistance = Mathf.Clamp(Vector3.Distance(View.position, point), 1f, grabRange);
        Update();
    }

    public void ReleaseObject(int photonViewID, float disableTimer)
    {
        if (grabbedStaticGrabObject) { grabbedStaticGrabObject.playerGrabbing.Remove(this); grabbedStaticGrabObject.grabbed = grabbedStaticGrabObject.playerGrabbing.Count > 0; }
        if (grabbedPhysGrabObject) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbedStaticGrabObject = null;
        grabbedPhysGrabObject = null;
        grabbedObjectTransform = null;
        grabbed = false;
        physGrabForcesDisabledTimer = Mathf.Max(physGrabForcesDisabledTimer, disableTimer);
    }

    // The grab point rides on the held object; the puller point stays in front of the player's view.
    void Update()
    {
        if (physGrabForcesDisabledTimer > 0f) physGrabForcesDisabledTimer -= Time.deltaTime;
        if (!grabbed) return;
        if (!grabbedObjectTransform || (playerAvatar && (playerAvatar.isDisabled || playerAvatar.isTumbling))) { ReleaseObject(-1, 0f); return; }
        if (physGrabPoint) physGrabPoint.position = grabbedObjectTransform.TransformPoint(grabOffset);
        physGrabPointPullerPosition = View.position + View.forward * pullDistance;
    }
}

public class PhysGrabBeam : MonoBehaviour
{
    public LineRenderer lineRenderer;
}

public class PhysGrabObject : MonoBehaviour
{
    public bool spawned = true, dead, frozen;
    public List<PhysGrabber> playerGrabbing = new();
    public float timerAlterMass, alterMassValue, timerAlterDrag, alterDragValue, timerAlterAngularDrag, alterAngularDragValue;
    internal float enemyInteractTimer; // stand-in only
    internal int value; // stand-in only: a valuable's worth
    Rigidbody body;
    float massOriginal, dragOriginal, angularDragOriginal;

    void Awake()
    {
        body = GetComponent<Rigidbody>();
        if (!body) return;
        massOriginal = alterMassValue = body.mass;
        dragOriginal = alterDragValue = body.drag;
        angularDragOriginal = alterAngularDragValue = body.angularDrag;
    }

    public void OverrideMass(float value, float time = 0.1f) { alterMassValue = value; timerAlterMass = time; }
    public void OverrideDrag(float value, float time = 0.1f) { alterDragValue = value; timerAlterDrag = time; }
    public void OverrideAngularDrag(float value, float time = 0.1f) { alterAngularDragValue = value; timerAlterAngularDrag = time; }
    public void EnemyInteractTimeSet() => enemyInteractTimer = 10f;

    // Overrides hold while their timers run, then the body's own values come back.
    void FixedUpdate()
    {
        playerGrabbing.RemoveAll(grabber => !grabber || !grabber.grabbed);
        float dt = Time.fixedDeltaTime;
        enemyInteractTimer = Mathf.Max(0f, enemyInteractTimer - dt);
        if (!body) return;
        if (timerAlterMass > 0f) timerAlterMass -= dt; else alterMassValue = massOriginal;
        if (timerAlterDrag > 0f) timerAlterDrag -= dt; else alterDragValue = dragOriginal;
        if (timerAlterAngularDrag > 0f) timerAlterAngularDrag -= dt; else alterAngularDragValue = angularDragOriginal;
        body.mass = alterMassValue;
        body.drag = alterDragValue;
        body.angularDrag = alterAngularDragValue;
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public Vector3 previousPreviousVelocityRaw;
    Vector3 previousVelocityRaw;
    Rigidbody body;

    void Awake() => body = GetComponent<Rigidbody>();

    void FixedUpdate()
    {
        if (!body) return;
        previousPreviousVelocityRaw = previousVelocityRaw;
        previousVelocityRaw = body.velocity;
    }
}

public class PhysGrabCart : MonoBehaviour
{
    public bool cartActive, cartBeingPulled, isSmallCart;
    public int haulCurrent, itemsInCartCount;
    public List<PhysGrabObject> itemsInCart = new();
    public Transform cartGrabPoint, handlePoint;
    PhysGrabObject grabObject;

    void Awake() => grabObject = GetComponent<PhysGrabObject>();

    // Each physics step: the cart counts the valuables inside its tub and their worth; a cart that a player pulls is
    // active; the others turn off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        var body = GetComponent<Rigidbody>();
        var parts = body ? body.Colliders.Select(c => c.bounds).ToArray() : new Bounds[0];
        itemsInCart.Clear();
        if (parts.Length > 0)
        {
            var tub = parts.Aggregate((all, part) => { all.Encapsulate(part); return all; });
            itemsInCart.AddRange(FindObjectsOfType<PhysGrabObject>().Where(item => item != grabObject && item.value > 0
                && tub.Intersects(new Bounds(item.transform.position, Vector3.zero))));
        }
        itemsInCartCount = itemsInCart.Count;
        haulCurrent = itemsInCart.Sum(item => item.value);
        cartBeingPulled = grabObject && grabObject.playerGrabbing.Any(grabber => grabber && grabber.playerAvatar);
        if (cartBeingPulled) cartActive = true;
        AutoTurnOff();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void AutoTurnOff()
    {
        if (!cartBeingPulled) cartActive = false;
    }
}

public class PhysGrabHinge : MonoBehaviour { }

public class StaticGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new();
    public bool grabbed;
    public Transform colliderTransform;

    // Lists the grabbing player's grabber as a holder (its owner sets its own grabbed object).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabLinkRPC(int playerPhotonID, PhotonMessageInfo _info)
    {
        var view = PhotonView.Find(playerPhotonID);
        var grabber = view ? view.GetComponent<PhysGrabber>() : null;
        if (!grabber) return;
        if (!playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
        grabbed = true;
    }
}
