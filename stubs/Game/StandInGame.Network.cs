// Stand-in for the host game's own scene setup (network part): the local player's side as a client whose master is another player.
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

public static partial class StandInGame
{
    // The master role passes to another player in the room (as when the host changes): the local player is then a client.
    public static void HandMasterTo(Player master)
    {
        var room = PhotonNetwork.CurrentRoom;
        if (room == null || room.GetPlayer(master.ActorNumber) != master) throw new System.InvalidOperationException("HandMasterTo needs a player of the current room.");
        room.MasterClient = master;
    }

    // What a client receives of an object the master spawned from `prefab`: its own copy of that network prefab at the same
    // place, with the same instantiation data, its views owned by the master.
    public static GameObject ReceiveNetworkSpawn(PrefabRef prefab, GameObject spawnedByMaster)
    {
        var data = spawnedByMaster.GetComponent<PhotonView>().InstantiationData;
        return NetworkPrefabs.SpawnNetworkPrefab(prefab, spawnedByMaster.transform.position, spawnedByMaster.transform.rotation, 0, data);
    }
}
