/*
 * Makes game enemies react to an Echo actor, only on the master client or in single player while a
 * generated level is in its main state. Each enabled instance joins a shared static set, and its
 * Update periodically checks every spawned, investigating enemy for sight or noise of this Echo,
 * then starts a close attack or sends that enemy an investigation point. EmitBaitNoise sends
 * investigation points to listening enemies near a given position. A Harmony postfix wraps
 * HurtCollider.ColliderCheck so overlapping enemy attacks also hurt and knock down registered
 * Echoes, and a prefix moves raycast aim onto an Echo's capsule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace RepoEnemyMod;

/// <summary>Echo listens by the engine's rules.</summary>
public sealed class EchoEnemyReactions : MonoBehaviour
{
    /// <summary>
    /// Delegates bound once by field name, reading or writing non-public game fields without
    /// reflection on each call; each is called with the owning instance, as in Spawned(parent).
    /// </summary>
    static readonly AccessTools.FieldRef<EnemyParent,Enemy> ParentEnemy=AccessTools.FieldRefAccess<EnemyParent,Enemy>("Enemy");
    static readonly AccessTools.FieldRef<EnemyParent,bool> Spawned=AccessTools.FieldRefAccess<EnemyParent,bool>("Spawned");
    static readonly AccessTools.FieldRef<EnemyHealth,bool> Dead=AccessTools.FieldRefAccess<EnemyHealth,bool>("dead");
    static readonly AccessTools.FieldRef<EnemyHealth,bool> Dying=AccessTools.FieldRefAccess<EnemyHealth,bool>("deadImpulse");
    static readonly AccessTools.FieldRef<EnemyHealth,int> HP=AccessTools.FieldRefAccess<EnemyHealth,int>("healthCurrent");
    static readonly AccessTools.FieldRef<EnemyVision,float> VisionDisabled=AccessTools.FieldRefAccess<EnemyVision,float>("DisableTimer");
    static readonly AccessTools.FieldRef<HurtCollider,bool> DetectionOnly=AccessTools.FieldRefAccess<HurtCollider,bool>("detectionOnly");
    /// <summary>
    /// Holds every enabled Echo instance, kept up to date by OnEnable and OnDisable;
    /// SupplementAttack loops over it and returns at once while it is empty.
    /// </summary>
    static readonly HashSet<EchoEnemyReactions> Active=new();
    /// <summary>
    /// Keyed weakly by Enemy, so an entry lives only as long as that enemy object; because these
    /// tables are static, all Echo instances consult the same window for a given enemy, and bait
    /// and notice uses never touch each other's window.
    /// </summary>
    static readonly ConditionalWeakTable<Enemy,EchoEnemyReactionPolicy.Cooldown> NoticeWindows=new();
    static readonly ConditionalWeakTable<Enemy,EchoEnemyReactionPolicy.Cooldown> BaitWindows=new();
    /// <summary>
    /// Per listener type, the state field found by ReceptiveListeners; a null result is cached too,
    /// so a type with neither field is searched only once.
    /// </summary>
    static readonly Dictionary<Type,FieldInfo> StateFields=new();
    /// <summary>
    /// scanAt is the Time.time of the next scan in Update; OnEnable puts the first scan one second
    /// out.
    /// </summary>
    Enemy enemy;EnemyHealth health;EchoMotor motor;CapsuleCollider capsule;AudioSource voice;float scanAt;
    public int InvestigationCues{get;private set;}
    public int SupplementalHits{get;private set;}
    public int DirectedAttacks{get;private set;}
    void Awake(){enemy=GetComponent<Enemy>();health=GetComponent<EnemyHealth>();motor=GetComponent<EchoMotor>();capsule=GetComponentInChildren<CapsuleCollider>();voice=GetComponentInChildren<AudioSource>();}
    void OnEnable(){Active.Add(this);scanAt=Time.time+1.0f;}void OnDisable(){Active.Remove(this);}
    /// <summary>
    /// Update, LiveThreats and SupplementAttack all require this, so other clients never send cues
    /// or extra damage.
    /// </summary>
    static bool Ready=>GameManager.instance&&GameDirector.instance&&GameDirector.instance.currentState==GameDirector.gameState.Main&&LevelGenerator.Instance&&LevelGenerator.Instance.Generated&&RunManager.instance&&SemiFunc.RunIsLevel()&&SemiFunc.IsMasterClientOrSingleplayer();
    /// <summary>
    /// Spawn, Despawn and PlayerFound states count as not alive, as do an unspawned parent and
    /// health flagged dead or deadImpulse; an enemy with no EnemyHealth passes the health test.
    /// </summary>
    static bool Alive(Enemy target)
    {
        if(!target||!target.isActiveAndEnabled||target.CurrentState is EnemyState.Spawn or EnemyState.Despawn or EnemyState.PlayerFound)return false;
        var parent=target.GetComponentInParent<EnemyParent>();if(!parent||!Spawned(parent))return false;
        var health=target.GetComponent<EnemyHealth>();return!health||(!Dead(health)&&!Dying(health));
    }
    /// <summary>
    /// Enemies carrying an EchoController are never threats, so Echoes do not bait one another;
    /// stunned enemies are also skipped.
    /// </summary>
    internal static bool IsLiveThreat(Enemy target)=>Alive(target)&&!target.GetComponent<EchoController>()&&!target.IsStunned();
    /// <summary>
    /// Lazy; yields nothing when Ready fails or there is no enemy director.
    /// </summary>
    internal static IEnumerable<Enemy> LiveThreats()
    {
        if(!Ready||!EnemyDirector.instance)yield break;
        foreach(var parent in EnemyDirector.instance.enemiesSpawned){
            if(!parent||!Spawned(parent))continue;
            var target=ParentEnemy(parent);if(target&&IsLiveThreat(target))yield return target;
        }
    }
    /// <summary>
    /// Returns how many enemies were given position to investigate; only enemies already
    /// investigating, not chasing, not frozen and with receptive listeners are candidates.
    /// </summary>
    internal static int EmitBaitNoise(Vector3 position,float radius)
    {
        int heard=0;
        foreach(var threat in LiveThreats()){
            if(threat.CheckChase()||threat.FreezeTimer>0||threat.CurrentState is not(EnemyState.Investigate or EnemyState.Stand_Investigate))continue;
            var investigation=threat.GetComponent<EnemyStateInvestigate>();
            if(!investigation||!investigation.isActiveAndEnabled||!ReceptiveListeners(investigation))continue;
            // Hearing scales with the range multiplier clamped to 0–2, and a blocking collider
            // between points one unit above each end cuts it to 60%: radius 10 with multiplier 1.5
            // gives 15, or 9 when blocked, so an enemy 12 m away hears only the unblocked case.
            float audibleRadius=radius*Mathf.Clamp(investigation.rangeMultiplier,0,2);
            if(Physics.Linecast(position+Vector3.up,threat.transform.position+Vector3.up,LayerMask.GetMask("Default","PhysGrabObjectHinge"),QueryTriggerInteraction.Ignore))audibleRadius*=.6f;
            if(Vector3.Distance(position,threat.transform.position)>audibleRadius)continue;
            // Only enemies in range reach their bait window, so distant enemies never touch it.
            if(!BaitWindows.GetValue(threat,_=>new()).TryUse(Time.time,8))continue;
            // OnlyEvent investigators are driven through SetRPC, sent to all clients over the
            // PhotonView in multiplayer and called directly with default message info otherwise;
            // others take a plain Set.
            if(investigation.OnlyEvent){
                if(SemiFunc.IsMultiplayer())investigation.GetComponent<PhotonView>().RPC("SetRPC",RpcTarget.All,position,false);
                else investigation.SetRPC(position,false,default);
            }else investigation.Set(position,false);
            heard++;
        }
        return heard;
    }
    void Update()
    {
        // The next scan is scheduled only after readiness and aliveness pass, so an unready or
        // dead Echo rechecks each frame; the motor and capsule checks come after scheduling, so
        // missing parts still wait a full interval.
        if(!Ready||Time.time<scanAt||!Alive(enemy))return;scanAt=Time.time+EchoEnemyReactionPolicy.ScanInterval;
        if(!EnemyDirector.instance||!motor||!capsule||!capsule.enabled)return;
        bool quiet=GetComponent<EchoMonsterTactics>()?.Quiet==true;
        // Quiet tactics raise the moving threshold from 0.6 to 2 and silence talking, so only
        // fast movement is heard.
        bool moving=motor.Speed>(quiet?2:.6f),talking=!quiet&&voice&&voice.isPlaying;
        foreach(var parent in EnemyDirector.instance.enemiesSpawned){
            if(!parent||!Spawned(parent))continue;
            var other=ParentEnemy(parent);
            // Skips this Echo, other Echoes, and enemies that cannot react now; together with the
            // state check below, only enemies already investigating get a new point.
            if(!other||other==enemy||other.GetComponent<EchoController>()||!Alive(other)||other.IsStunned()||other.FreezeTimer>0||other.CheckChase())continue;
            if(other.CurrentState is not(EnemyState.Investigate or EnemyState.Stand_Investigate))continue;
            var investigate=other.GetComponent<EnemyStateInvestigate>();var vision=other.GetComponent<EnemyVision>();
            if(!investigate||!investigate.isActiveAndEnabled||!ReceptiveListeners(investigate))continue;
            // Ready is checked before any sight work; TryUse is called later with a span that
            // depends on whether a melee attack started.
            var window=NoticeWindows.GetValue(other,_=>new());if(!window.Ready(Time.time))continue;
            // The eye falls back from the vision transform to the centre transform to one unit
            // above the enemy's root.
            Vector3 eye=vision&&vision.VisionTransform?vision.VisionTransform.position:other.CenterTransform?other.CenterTransform.position:other.transform.position+Vector3.up;
            Vector3 body=capsule.bounds.center;float distance=Vector3.Distance(eye,body);
            // Sight needs active, undisabled vision, distance within both the enemy's vision
            // distance and the policy's cap, and either close range or a facing dot of at least
            // VisionDotStanding; a dot of 0.7 is about 45° off the view direction.
            bool looking=vision&&vision.isActiveAndEnabled&&vision.VisionTransform&&VisionDisabled(vision)<=0f&&distance<=Mathf.Min(vision.VisionDistance,EchoEnemyReactionPolicy.MaximumSightRange)
                &&(distance<=vision.VisionDistanceClose||Vector3.Dot(vision.VisionTransform.forward,(body-eye).normalized)>=vision.VisionDotStanding);
            // Talking takes precedence over moving, neither gives zero, and the range is scaled by
            // the clamped multiplier as in EmitBaitNoise.
            float loudRange=talking?EchoEnemyReactionPolicy.VoiceNoiseRange:moving?EchoEnemyReactionPolicy.MovementNoiseRange:0;loudRange*=Mathf.Clamp(investigate.rangeMultiplier,0,2);
            float noticeRange=EchoEnemyReactionPolicy.NoticeRange(looking,loudRange,moving||talking);
            // ClearLine ignores colliders under the enemy's parent or this Echo, so their own
            // bodies never block the line.
            if(!EchoEnemyReactionPolicy.CanNotice(true,true,false,false,true,ClearLine(eye,body,parent.transform,transform),distance,noticeRange))continue;
            var notice=body;
            // Enemies without EnemyHunter get this Echo's root position snapped to the NavMesh
            // within 0.75 and are skipped when no point is found; hunters get the capsule centre
            // as is.
            if(!other.GetComponent<EnemyHunter>())
                if(!NavMesh.SamplePosition(transform.position,out var onMesh,.75f,NavMesh.AllAreas))continue;
                else notice=onMesh.position;
            var offset=other.transform.position-transform.position;
            // Horizontal distance under 2.8 and height difference under 3 are needed before
            // TryStart is called: an offset of (2, 1, 2) is 2.83 across and stays a cue.
            bool melee=new Vector2(offset.x,offset.z).magnitude<2.8f&&Mathf.Abs(offset.y)<3&&EchoPositionAttack.TryStart(other,body);
            // A melee start passes 4 as the span instead of CueCooldown; when the window refuses,
            // nothing is counted or sent.
            if(!window.TryUse(Time.time,melee?4:EchoEnemyReactionPolicy.CueCooldown))continue;
            if(melee)DirectedAttacks++;
            else if(investigate.OnlyEvent){
                var photon=investigate.GetComponent<PhotonView>();
                if(SemiFunc.IsMultiplayer())photon.RPC("SetRPC",RpcTarget.All,notice,false);
                else investigate.SetRPC(notice,false,default);
            }else investigate.Set(notice,false);
            // Counts melee starts as well as cues, and only each Echo's first four are logged.
            InvestigationCues++;
            if(InvestigationCues<=4)EnemyMod.Log.LogInfo($"Echo noticed by {parent.name}: {(melee?"native melee attack":"native investigation/aim")}; distance={distance:F1}m.");
        }
    }
    static bool ReceptiveListeners(EnemyStateInvestigate investigate)
    {
        // With no persistent listeners the enemy is receptive only when it is not OnlyEvent.
        var events=investigate.onInvestigateTriggered;if(events==null)return false;
        int count=events.GetPersistentEventCount();if(count==0)return!investigate.OnlyEvent;
        for(int i=0;i<count;i++){
            // Null or disabled listeners are skipped; an enabled listener whose enum state field
            // is refused by CanInvestigate makes the enemy unreceptive, while a listener without
            // such a field does not block.
            var target=events.GetPersistentTarget(i) as MonoBehaviour;if(!target||!target.isActiveAndEnabled)continue;
            var type=target.GetType();
            if(!StateFields.TryGetValue(type,out var state)){
                state=AccessTools.Field(type,"currentState")??AccessTools.Field(type,"stateCurrent");
                StateFields[type]=state;
            }
            if(state!=null&&state.FieldType.IsEnum&&!EchoEnemyReactionPolicy.CanInvestigate(state.GetValue(target)?.ToString()??""))return false;
        }
        return true;
    }
    static bool ClearLine(Vector3 start,Vector3 end,Transform source,Transform victim)
    {
        // Segments shorter than 0.01 count as clear, which also avoids normalizing a zero vector.
        var delta=end-start;if(delta.sqrMagnitude<.0001f)return true;
        var hits=Physics.RaycastAll(start,delta.normalized,delta.magnitude,SemiFunc.LayerMaskGetVisionObstruct(),QueryTriggerInteraction.Ignore);
        // RaycastAll is used because nearer hits may belong to the ignored bodies; any hit outside
        // both hierarchies blocks.
        foreach(var hit in hits)if(hit.collider&&!hit.collider.transform.IsChildOf(source)&&!hit.collider.transform.IsChildOf(victim))return false;
        return true;
    }
    /// <summary>
    /// Called after each step of an attack's collider check with a dictionary that lives for that
    /// run, so each Echo's window is tracked per attack run.
    /// </summary>
    internal static void SupplementAttack(HurtCollider attack,Dictionary<EchoEnemyReactions,EchoEnemyReactionPolicy.Cooldown> windows)
    {
        if(Active.Count==0||!Ready||!attack||!attack.isActiveAndEnabled)return;
        var source=attack.enemyHost?attack.enemyHost:attack.GetComponentInParent<Enemy>();
        // Attacks from Echoes, from stunned, frozen or dead enemies, and death pits are ignored.
        if(!source||!Alive(source)||source.GetComponent<EchoController>()||source.IsStunned()||source.FreezeTimer>0||attack.deathPit)return;
        bool nativePhysics=EchoEnemyReactionPolicy.NativeDamagePathEnabled(attack.enemyLogic,false,attack.enemyDamageCooldown,attack.physDamageCooldown,attack.playerDamageCooldown);
        if(!EchoEnemyReactionPolicy.NeedsAttackSupplement(true,true,true,false,attack.playerLogic,DetectionOnly(attack),nativePhysics,attack.enemyKill,attack.enemyDamage,attack.playerKill,attack.playerDamage,attack.playerTumbleTime,attack.playerDamageCooldown))return;
        var sourceCollider=attack.GetComponent<Collider>();
        // Only enabled box or sphere colliders are tested.
        if(!sourceCollider||!sourceCollider.enabled||(!(sourceCollider is BoxCollider)&&!(sourceCollider is SphereCollider)))return;
        // Active is copied because Hurt could disable an Echo, whose OnDisable would change the
        // set mid-loop.
        foreach(var echo in new List<EchoEnemyReactions>(Active)){
            if(!echo||!echo.isActiveAndEnabled||echo.enemy==source||!Alive(echo.enemy)||!echo.health||!echo.capsule||!echo.capsule.enabled)continue;
            // The cheap bounds test filters before ComputePenetration confirms a real overlap.
            if(!sourceCollider.bounds.Intersects(echo.capsule.bounds)||!Physics.ComputePenetration(sourceCollider,sourceCollider.transform.position,sourceCollider.transform.rotation,echo.capsule,echo.capsule.transform.position,echo.capsule.transform.rotation,out var direction,out var penetration))continue;
            // The custom raycast point, when set, otherwise the collider centre, feeds both the
            // line test and the push.
            var origin=attack.hasCustomRaycastPosition?attack.transform.TransformPoint(attack.customRaycastPosition):sourceCollider.bounds.center;
            if(!ClearLine(origin,echo.capsule.bounds.center,source.GetComponentInParent<EnemyParent>().transform,echo.transform))continue;
            if(!windows.TryGetValue(echo,out var window))windows.Add(echo,window=new());
            // The attack's player damage cooldown is reused as each Echo's window span.
            if(!window.TryUse(Time.time,attack.playerDamageCooldown))continue;
            // When origin sits at the capsule centre the attack's forward axis becomes the push.
            var push=echo.capsule.bounds.center-origin;if(push.sqrMagnitude<.001f)push=attack.transform.forward;push.Normalize();
            // Damage is computed from the Echo's current health; SupplementalHits counts the
            // contact even when damage is zero.
            int damage=EchoEnemyReactionPolicy.Damage(attack.playerKill,attack.playerDamage,HP(echo.health));if(damage>0)echo.health.Hurt(damage,push);
            echo.SupplementalHits++;
            // Knockdown follows only when the Echo survived and the attack tumbles players: the
            // larger of hit and tumble force is clamped to 2–9, so 15 becomes 9, and tumble time
            // to 0.1–5.
            if(Alive(echo.enemy)&&echo.motor&&attack.playerTumbleTime>0)echo.motor.KnockDown(push*Mathf.Clamp(Mathf.Max(attack.playerHitForce,attack.playerTumbleForce),2,9),Mathf.Clamp(attack.playerTumbleTime,.1f,5));
        }
    }
}

/// <summary>
/// Wraps an attack's collider check so that, after each of its steps, enemy
/// attacks that overlap an Echo also hurt it, at most once per the attack's
/// player damage cooldown for each Echo.
/// </summary>
[HarmonyPatch(typeof(HurtCollider),"ColliderCheck")]
static class EchoEnemyAttackSupplement
{
    /// <summary>
    /// Swaps the returned coroutine for a wrapper that keeps its steps and adds the Echo check.
    /// </summary>
    static void Postfix(HurtCollider __instance,ref System.Collections.IEnumerator __result)=>__result=WithEchoHits(__instance,__result);
    static System.Collections.IEnumerator WithEchoHits(HurtCollider attack,System.Collections.IEnumerator original)
    {
        // The finally disposes the original when the wrapper ends or is disposed early.
        try{
            // Only the first exception in a run is logged; all are swallowed so the attack keeps
            // running.
            var windows=new Dictionary<EchoEnemyReactions,EchoEnemyReactionPolicy.Cooldown>();bool logged=false;
            while(original.MoveNext()){
                // The supplement runs when the wrapper resumes after this yield, before the
                // original advances.
                yield return original.Current;
                try{EchoEnemyReactions.SupplementAttack(attack,windows);}
                catch(Exception error){if(!logged){logged=true;Debug.LogWarning("[Echo] Enemy hit supplement: "+error.Message);}}
            }
        }finally{(original as IDisposable)?.Dispose();}
    }
}

/// <summary>
/// When an enemy raycast attack checks an Echo, its existing aim point is
/// moved to Echo's torso.
/// </summary>
[HarmonyPatch(typeof(HurtCollider),"CanHit")]
static class EchoNativeAttackAim
{
    static void Prefix(GameObject hitObject,bool raycast,ref Vector3 hitPosition,HurtCollider.HitType hitType)
    {
        // Only raycast enemy-type checks on an object with EchoEnemyReactions on itself are
        // changed; without an enabled capsule the aim stays as it was.
        if(!raycast||hitType!=HurtCollider.HitType.Enemy||!hitObject||!hitObject.GetComponent<EchoEnemyReactions>())return;
        if(hitObject.GetComponentInChildren<CapsuleCollider>() is{enabled:true}body)hitPosition=body.bounds.center;
    }
}
