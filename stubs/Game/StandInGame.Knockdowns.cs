// Stand-in for the host game's own scene setup (knockdowns part): a player's run and Q, thrown objects, a floater's attack, grabs and doors.
using UnityEngine;

public static partial class StandInGame
{
    // The player runs at velocity (zero stops it) without turning; the run moves it each physics step.
    public static void Run(PlayerAvatar player, Vector3 velocity)
    {
        velocity.y = 0f;
        player.standInRun = velocity;
    }

    // The player presses Q: it stops running and tumbles of its own accord, carried on by the speed it had.
    public static void PressQ(PlayerAvatar player)
    {
        player.standInRun = Vector3.zero;
        player.tumble.TumbleRequest(true, true);
    }

    // A loose valuable of the given mass (a 0.4 m box on the "PhysGrabObject" layer with its impact detector),
    // thrown from position at velocity.
    public static PhysGrabObject Throw(Vector3 position, Vector3 velocity, float mass)
    {
        Boot();
        var thing = new GameObject("Valuable") { layer = LayerMask.NameToLayer("PhysGrabObject") };
        thing.transform.position = position;
        thing.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
        var body = thing.AddComponent<Rigidbody>();
        body.mass = mass;
        body.velocity = velocity;
        thing.AddComponent<PhysGrabObjectImpactDetector>();
        return thing.AddComponent<PhysGrabObject>();
    }

    // The floater starts its attack (In, Out, then Impact) where it is.
    public static void FloaterAttack(EnemyFloater floater)
    {
        floater.currentState = EnemyFloater.State.Attack;
        floater.GetComponentInChildren<FloaterAttackLogic>(true).enabled = true;
    }

    // The player looks at point and grabs what its beam meets first within its grab range: a static grab object
    // (held through its link) or a physics object. False when the beam meets nothing it can hold.
    public static bool Grab(PlayerAvatar player, Vector3 point)
    {
        var view = player.localCamera.transform;
        view.rotation = Quaternion.LookRotation(point - view.position);
        var grabber = player.physGrabber;
        int mask = LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge");
        if (!Physics.Raycast(view.position, view.forward, out var hit, grabber.grabRange, mask, QueryTriggerInteraction.Ignore)) return false;
        var fixedObject = hit.collider.GetComponentInParent<StaticGrabObject>();
        var loose = hit.collider.GetComponentInParent<PhysGrabObject>();
        if (fixedObject) grabber.StandInGrab(fixedObject, hit.point);
        else if (loose) grabber.StandInGrab(loose, hit.point);
        return fixedObject || loose;
    }

    // A closed door in the doorway on the far (+z) side of a room: a board on the "PhysGrabObjectHinge" layer hung
    // on a vertical hinge at its -x edge, free to swing 90 degrees either way.
    public static PhysGrabHinge AddDoor(int room)
    {
        Boot();
        float width = LevelGenerator.DoorWidth - 0.1f;
        var door = new GameObject("Door") { layer = LayerMask.NameToLayer("PhysGrabObjectHinge") };
        door.transform.position = RoomCenter(room) + new Vector3(0f, 1.1f, LevelGenerator.RoomSize / 2f);
        door.AddComponent<BoxCollider>().size = new Vector3(width, 2.2f, 0.1f);
        door.AddComponent<Rigidbody>().useGravity = false;
        var hinge = door.AddComponent<HingeJoint>();
        hinge.axis = Vector3.up;
        hinge.anchor = new Vector3(-width / 2f, 0f, 0f);
        hinge.useLimits = true;
        hinge.limits = new JointLimits { min = -90f, max = 90f };
        door.AddComponent<PhysGrabObject>();
        return door.AddComponent<PhysGrabHinge>();
    }
}
