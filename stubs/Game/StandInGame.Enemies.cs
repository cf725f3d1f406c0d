// Stand-in for the host game's own scene setup (enemies part): builds a stock monster the way the game's prefabs are laid out.
using Photon.Pun;
using UnityEngine;

public static partial class StandInGame
{
    // stand-in only: a stock monster (parent, body with Enemy, health, vision, states, rigidbody and the kind's controller, which
    // listens to its investigate event) looking along facing, that spawns at once
    public static T AddMonster<T>(Vector3 position, Vector3 facing = default) where T : MonoBehaviour
    {
        string kind = typeof(T).Name.Replace("Enemy", "");
        var root = new GameObject("Enemy - " + kind);
        root.SetActive(false);
        root.transform.position = position;
        facing.y = 0f;
        if (facing.sqrMagnitude > 0.0001f) root.transform.rotation = Quaternion.LookRotation(facing);
        root.AddComponent<PhotonView>();
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = kind;
        var body = new GameObject("Enable");
        body.transform.SetParent(root.transform, false);
        body.layer = LayerMask.NameToLayer("Enemy");
        body.tag = "Enemy";
        parent.EnableObject = body;
        body.AddComponent<PhotonView>();
        var enemy = body.AddComponent<Enemy>();
        var center = new GameObject("Center").transform;
        center.SetParent(body.transform, false);
        center.localPosition = Vector3.up * 1.2f;
        enemy.CenterTransform = enemy.KillLookAtTransform = center;
        body.AddComponent<EnemyStateSpawn>();
        body.AddComponent<EnemyStateDespawn>();
        body.AddComponent<EnemyStateStunned>();
        body.AddComponent<EnemyStateInvestigate>();
        body.AddComponent<EnemyHealth>();
        body.AddComponent<EnemyVision>().VisionTransform = center;
        var capsule = body.AddComponent<CapsuleCollider>();
        capsule.center = Vector3.up;
        capsule.height = 2f;
        capsule.radius = 0.4f;
        var rb = body.AddComponent<Rigidbody>();
        rb.mass = 4f;
        rb.constraints = RigidbodyConstraints.FreezeRotation;
        body.AddComponent<EnemyRigidbody>().rb = rb;
        body.AddComponent<EnemyNavMeshAgent>();
        var attack = new GameObject(typeof(T) == typeof(EnemyFloater) ? "Floater Attack" : "Hurt Collider");
        attack.transform.SetParent(body.transform, false);
        if (typeof(T) == typeof(EnemyFloater)) attack.AddComponent<FloaterAttackLogic>();
        else
        {
            attack.SetActive(false);
            attack.transform.localPosition = new Vector3(0f, 1f, 1f);
            var box = attack.AddComponent<BoxCollider>();
            box.size = new Vector3(1.6f, 2f, 1.6f);
            box.isTrigger = true;
            var hurt = attack.AddComponent<HurtCollider>();
            hurt.playerDamage = 30;
            hurt.playerDamageCooldown = 1f;
            hurt.playerTumbleTime = 1.5f;
            hurt.playerTumbleForce = 5f;
            hurt.enemyHost = enemy;
        }
        var controller = body.AddComponent<T>();
        body.GetComponent<EnemyStateInvestigate>().onInvestigateTriggered.AddPersistentListener(controller, "OnInvestigate");
        root.SetActive(true);
        if (EnemyDirector.instance) EnemyDirector.instance.enemiesSpawned.Add(parent);
        return controller;
    }
}
