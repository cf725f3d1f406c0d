// Stand-in for the host game's own scene setup (carts part): a cart with its handle, and valuables put into it.
using Photon.Pun;
using UnityEngine;

public static partial class StandInGame
{
    // A cart standing on the floor at position, its front along facing: a 1 x 1.6 m tub (a base and four sides) on
    // the "PhysGrabObjectCart" layer with its rigidbody, grab object, room check and view, the handle across its back.
    public static PhysGrabCart AddCart(Vector3 position, Vector3 facing)
    {
        Boot();
        facing.y = 0f;
        int layer = LayerMask.NameToLayer("PhysGrabObjectCart");
        var root = new GameObject("Cart") { layer = layer };
        root.SetActive(false);
        root.transform.SetPositionAndRotation(position, facing.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(facing) : Quaternion.identity);
        root.AddComponent<PhotonView>();
        var body = root.AddComponent<Rigidbody>();
        body.mass = 8f;
        // The wheels' rolling resistance: a loose cart coasts to a stop.
        body.drag = 2f;
        body.angularDrag = 2f;
        foreach (var (center, size) in new[]
        {
            (new Vector3(0f, 0.2f, 0f), new Vector3(1f, 0.4f, 1.6f)),
            (new Vector3(-0.475f, 0.7f, 0f), new Vector3(0.05f, 0.6f, 1.6f)), (new Vector3(0.475f, 0.7f, 0f), new Vector3(0.05f, 0.6f, 1.6f)),
            (new Vector3(0f, 0.7f, -0.775f), new Vector3(0.9f, 0.6f, 0.05f)), (new Vector3(0f, 0.7f, 0.775f), new Vector3(0.9f, 0.6f, 0.05f)),
        })
        {
            var box = root.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }
        root.AddComponent<PhysGrabObject>();
        var cart = root.AddComponent<PhysGrabCart>();
        root.AddComponent<RoomVolumeCheck>();
        cart.cartGrabPoint = Part(root.transform, "Cart Grab Point", new Vector3(0f, 1.05f, -0.95f));
        cart.handlePoint = Part(root.transform, "Handle", new Vector3(0f, 1.05f, -0.95f));
        root.SetActive(true);
        return cart;
    }

    // A valuable worth `value` lying in the cart's tub (a small box on the "PhysGrabObject" layer). It rides in the tub
    // with the cart; the cart counts it, and its worth, from the next physics step.
    public static PhysGrabObject AddValuable(PhysGrabCart cart, int value)
    {
        var item = new GameObject("Valuable") { layer = LayerMask.NameToLayer("PhysGrabObject") };
        item.SetActive(false);
        item.transform.SetParent(cart.transform, false);
        item.transform.localPosition = new Vector3(0f, 0.55f, 0f);
        item.AddComponent<PhotonView>();
        item.AddComponent<Rigidbody>().isKinematic = true;
        item.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        var grab = item.AddComponent<PhysGrabObject>();
        grab.value = value;
        item.SetActive(true);
        return grab;
    }
}
