// Stand-in for the host game's level: generator, rooms, room checks and level points, written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new();
    public bool inTruck;

    void Update()
    {
        CurrentRooms.Clear();
        foreach (var collider in Physics.OverlapSphere(transform.position + Vector3.up * 0.5f, 0.2f, LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide))
        {
            var room = collider.GetComponentInParent<RoomVolume>();
            if (room && !CurrentRooms.Contains(room)) CurrentRooms.Add(room);
        }
        inTruck = CurrentRooms.Exists(room => room.Truck);
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public RoomVolume Room;
}

public class LevelGenerator : MonoBehaviour
{
    internal const float RoomSize = 10f, WallHeight = 3f, DoorWidth = 2f;
    public static LevelGenerator Instance;
    public bool Generated;
    internal readonly List<RoomVolume> Rooms = new(); // stand-in only: room 0 is the truck
    Transform level;
    int requestedRooms;
    bool started;

    void Awake() => Instance = this;

    // Generation begins here once the host has asked for a level (or at once if it asks later).
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        started = true;
        if (requestedRooms > 0) Generate(requestedRooms);
    }

    internal void Request(int roomCount)
    {
        requestedRooms = Mathf.Max(1, roomCount);
        if (started) Generate(requestedRooms);
    }

    internal static Vector3 RoomCenter(int index) => new(0f, 0f, index * RoomSize);

    // Rooms of 10 x 10 m in a row along +z, joined by 2 m doorways; room 0 is the truck.
    internal void Generate(int roomCount)
    {
        // This stub builds a fixed row of box rooms in code, while the game's generator assembles
        // its levels from prefab modules.
        if (Generated) return;
        level = new GameObject("Level").transform;
        NavMesh.ClearWalkableAreas();
        float half = RoomSize / 2f, h = WallHeight / 2f, segment = (RoomSize - DoorWidth) / 2f;
        for (int i = 0; i < roomCount; i++)
        {
            var c = RoomCenter(i);
            AddBox("Floor", c + Vector3.down * 0.5f, new Vector3(RoomSize, 1f, RoomSize));
            AddBox("Wall", c + new Vector3(-half, h, 0f), new Vector3(0.2f, WallHeight, RoomSize));
            AddBox("Wall", c + new Vector3(half, h, 0f), new Vector3(0.2f, WallHeight, RoomSize));
            if (i == 0) AddBox("Wall", c + new Vector3(0f, h, -half), new Vector3(RoomSize, WallHeight, 0.2f));
            if (i == roomCount - 1) AddBox("Wall", c + new Vector3(0f, h, half), new Vector3(RoomSize, WallHeight, 0.2f));
            else
            {
                foreach (var side in new[] { -1f, 1f })
                    AddBox("Wall", c + new Vector3(side * (DoorWidth + segment) / 2f, h, half), new Vector3(segment, WallHeight, 0.2f));
                NavMesh.AddWalkableArea(c + new Vector3(0f, 0f, half), new Vector2(DoorWidth - 0.6f, 1.2f));
            }
            NavMesh.AddWalkableArea(c, new Vector2(RoomSize - 0.6f, RoomSize - 0.6f));

            var roomObject = new GameObject(i == 0 ? "Truck Room" : "Room " + i) { layer = LayerMask.NameToLayer("RoomVolume") };
            roomObject.transform.SetParent(level, false);
            roomObject.transform.position = c + Vector3.up * h;
            var trigger = roomObject.AddComponent<BoxCollider>();
            trigger.size = new Vector3(RoomSize, WallHeight, RoomSize);
            trigger.isTrigger = true;
            var room = roomObject.AddComponent<RoomVolume>();
            room.Truck = i == 0;
            Rooms.Add(room);
            foreach (var offset in new[] { Vector3.zero, new Vector3(3f, 0f, 3f), new Vector3(-3f, 0f, 3f), new Vector3(3f, 0f, -3f), new Vector3(-3f, 0f, -3f) })
            {
                var pointObject = new GameObject("Level Point");
                pointObject.transform.SetParent(roomObject.transform, false);
                pointObject.transform.position = c + offset;
                var point = pointObject.AddComponent<LevelPoint>();
                point.Truck = room.Truck;
                point.Room = room;
            }
        }
        Generated = true;
        if (GameDirector.instance) GameDirector.instance.currentState = GameDirector.gameState.Main;
        Cursor.lockState = CursorLockMode.Locked;
        if (EnemyDirector.instance) EnemyDirector.instance.StandInPickEnemies();
    }

    // A solid box on the "Default" layer (floors, walls).
    internal GameObject AddBox(string name, Vector3 center, Vector3 size)
    {
        var box = new GameObject(name) { layer = LayerMask.NameToLayer("Default") };
        if (level) box.transform.SetParent(level, false);
        box.transform.position = center;
        box.AddComponent<BoxCollider>().size = size;
        return box;
    }
}
