/*
 * Stand-in for the game (namespaces RoR2, RoR2.Orbs, RoR2.Projectile and RoR2.Audio): the types and
 * members that the plug-in patches or reads, each doing the plain thing the game does there, with
 * a small content set of its own: four buffs (two of them DoTs'), two DoTs, one effect and one
 * sound. What the game would draw or play on screen is recorded in a list instead, so that the
 * game loop (a test, the example) can see what was shown. Methods that the plug-in patches are
 * never inlined, so that every call reaches the patch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.Audio;
using RoR2.Orbs;
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void }

    public enum DamageColorIndex { Default, Bleed }

    public enum DamageType { Generic, BypassArmor }

    public enum EffectIndex { Invalid = -1 }

    public struct ProcChainMask
    {
    }

    public class BuffDef
    {
        public string name;
        public BuffIndex buffIndex;
        public bool isDOT;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            /// <summary>
            /// Indices here are fixed by hand; in the game BuffCatalog assigns buff indices when it
            /// loads its content.
            /// </summary>
            public static readonly BuffDef AttackSpeedOnCrit = new BuffDef { name = "AttackSpeedOnCrit", buffIndex = (BuffIndex)0 };
            public static readonly BuffDef Bleeding = new BuffDef { name = "Bleeding", buffIndex = (BuffIndex)1, isDOT = true };
            public static readonly BuffDef Slow = new BuffDef { name = "Slow", buffIndex = (BuffIndex)2 };
            public static readonly BuffDef OnFire = new BuffDef { name = "OnFire", buffIndex = (BuffIndex)3, isDOT = true };
        }
    }

    public static class BuffCatalog
    {
        private static readonly BuffDef[] buffDefs = { RoR2Content.Buffs.AttackSpeedOnCrit, RoR2Content.Buffs.Bleeding, RoR2Content.Buffs.Slow, RoR2Content.Buffs.OnFire };

        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffDefs.Length ? buffDefs[(int)buffIndex] : null;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public TeamIndex teamIndex;
        public uint money;
        public GameObject bodyObject;

        public GameObject GetBodyObject() => bodyObject;
    }

    public class CharacterBody : MonoBehaviour
    {
        public class TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
            public float totalDuration;
        }

        public CharacterMaster master;
        public bool wasLucky;
        public readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        private readonly Dictionary<BuffIndex, int> buffCounts = new Dictionary<BuffIndex, int>();

        public int GetBuffCount(BuffIndex buffType) => buffCounts.TryGetValue(buffType, out int count) ? count : 0;

        public void SetBuffCount(BuffIndex buffType, int newCount) => buffCounts[buffType] = newCount;

        public void AddBuff(BuffIndex buffType) => SetBuffCount(buffType, GetBuffCount(buffType) + 1);

        public void RemoveBuff(BuffIndex buffType) => SetBuffCount(buffType, GetBuffCount(buffType) - 1);

        /// <summary>
        /// Every call adds a new timer and a stack; the game refreshes the existing timer instead
        /// when the buff cannot stack.
        /// </summary>
        public void AddTimedBuff(BuffIndex buffType, float duration) => AddTimedBuffInternal(buffType, duration);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddTimedBuffInternal(BuffIndex buffType, float duration)
        {
            timedBuffs.Add(new TimedBuff { buffIndex = buffType, timer = duration, totalDuration = duration });
            AddBuff(buffType);
        }

        /// <summary>Ticks the timers; an entry that runs out goes with its stack.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBuffs(float deltaTime)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                TimedBuff timedBuff = timedBuffs[i];
                timedBuff.timer -= deltaTime;
                if (timedBuff.timer <= 0f)
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(timedBuff.buffIndex);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearTimedBuffs(BuffIndex buffType)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                if (timedBuffs[i].buffIndex == buffType)
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(buffType);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveOldestTimedBuff(BuffIndex buffType)
        {
            int index = timedBuffs.FindIndex(timedBuff => timedBuff.buffIndex == buffType);
            if (index >= 0)
            {
                timedBuffs.RemoveAt(index);
                RemoveBuff(buffType);
            }
        }

        /// <summary>The game recomputes the stats that depend on the buffs here; no stat of the stand-in does.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CacheBuffs()
        {
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    public class DamageDealtMessage
    {
        public GameObject victim;
        public float damage;
        public bool crit;
        public Vector3 position;
        public TeamIndex attackerTeam;
        public DamageColorIndex damageColorIndex;
    }

    public class HealthComponent : MonoBehaviour
    {
        /// <summary>Every heal number shown.</summary>
        public static readonly List<(GameObject target, float amount, bool isCrit, bool healingDisabled)> healNumbers = new List<(GameObject, float, bool, bool)>();

        public CharacterBody body;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendHeal(GameObject target, float amount, bool isCrit, bool healingDisabled)
        {
            healNumbers.Add((target, amount, isCrit, healingDisabled));
        }

        /// <summary>A client shows the number of a hit, then tells the game that the hit landed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HandleDamageDealt(DamageDealtMessage damageDealtMessage)
        {
            if (DamageNumberManager.instance != null)
            {
                DamageNumberManager.instance.SpawnDamageNumber(damageDealtMessage.damage, damageDealtMessage.position, damageDealtMessage.crit, damageDealtMessage.attackerTeam, damageDealtMessage.damageColorIndex);
            }
            GlobalEventManager.ClientDamageNotified(damageDealtMessage);
        }
    }

    public class DamageNumberManager : MonoBehaviour
    {
        public static DamageNumberManager instance;

        /// <summary>Every damage number shown.</summary>
        public readonly List<(float amount, Vector3 position, bool crit, TeamIndex teamIndex, DamageColorIndex damageColorIndex)> numbers = new List<(float, Vector3, bool, TeamIndex, DamageColorIndex)>();

        private void Awake()
        {
            instance = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnDamageNumber(float amount, Vector3 position, bool crit, TeamIndex teamIndex, DamageColorIndex damageColorIndex)
        {
            numbers.Add((amount, position, crit, teamIndex, damageColorIndex));
        }
    }

    public static class GlobalEventManager
    {
        /// <summary>The game runs its on-hit listeners here; the stand-in has none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClientDamageNotified(DamageDealtMessage damageDealtMessage)
        {
        }
    }

    public static class Util
    {
        /// <summary>One roll, and one more per unit of luck: any success counts with good luck, all must succeed with bad luck.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null)
        {
            // effectOriginMaster is ignored: the game sets wasLucky on that master's body when the
            // extra rolls turned a failed first roll into a success, and nothing here sets it.
            bool result = UnityEngine.Random.Range(0f, 100f) < percentChance;
            for (int roll = Mathf.CeilToInt(Mathf.Abs(luck)); roll > 0; roll--)
            {
                bool success = UnityEngine.Random.Range(0f, 100f) < percentChance;
                result = luck > 0f ? result || success : result && success;
            }
            return result;
        }

        public static Vector3 GetCorePosition(GameObject bodyObject) => bodyObject.transform.position;
    }

    /// <summary>
    /// Nothing here ticks the stacks: they never deal damage, their timers never run down and they
    /// stay on the victim until removed, whereas the game's DotController deals each stack's damage
    /// every interval and drops stacks that expire.
    /// </summary>
    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Burn }

        public class DotDef
        {
            public float interval;
            public float damageCoefficient;
            public BuffDef associatedBuff;
        }

        public class DotStack
        {
            public DotIndex dotIndex;
            public GameObject attackerObject;
            public float timer;
            public float totalDuration;
            public float damage;
            public DamageType damageType;
        }

        private static readonly DotDef[] dotDefs =
        {
            new DotDef { interval = 0.25f, damageCoefficient = 0.2f, associatedBuff = RoR2Content.Buffs.Bleeding },
            new DotDef { interval = 0.5f, damageCoefficient = 0.5f, associatedBuff = RoR2Content.Buffs.OnFire },
        };

        public GameObject victimObject;
        public readonly List<DotStack> dotStackList = new List<DotStack>();

        private void Awake()
        {
            victimObject = gameObject;
        }

        public static DotIndex GetDotDefIndex(BuffDef buffDef) => (DotIndex)Array.FindIndex(dotDefs, dotDef => dotDef.associatedBuff == buffDef);

        public static DotDef GetDotDef(DotIndex dotIndex) => dotIndex >= 0 && (int)dotIndex < dotDefs.Length ? dotDefs[(int)dotIndex] : null;

        public static void InflictDot(ref InflictDotInfo inflictDotInfo)
        {
            // The controller is added to the victim itself, where the game keeps a separate
            // networked DotController object linked to the victim; no stack cap or total damage is
            // passed on.
            DotController dotController = inflictDotInfo.victimObject.GetComponent<DotController>() ?? inflictDotInfo.victimObject.AddComponent<DotController>();
            dotController.AddDot(inflictDotInfo.attackerObject, inflictDotInfo.duration, inflictDotInfo.hitHurtBox, inflictDotInfo.dotIndex, inflictDotInfo.damageMultiplier, inflictDotInfo.procChainMask, null, null, DamageType.Generic);
        }

        /// <summary>
        /// Appends one stack and adds one stack of the DoT's buff to the victim. An attacker already at
        /// maxStacksFromAttacker loses its oldest stack first; a total damage is spread over the ticks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddDot(GameObject attackerObject, float duration, HurtBox hitHurtBox, DotIndex dotIndex, float damageMultiplier, ProcChainMask procChainMask, uint? maxStacksFromAttacker, float? totalDamage, DamageType damageType)
        {
            DotDef dotDef = GetDotDef(dotIndex);
            Predicate<DotStack> fromAttacker = stack => stack.dotIndex == dotIndex && stack.attackerObject == attackerObject;
            if (maxStacksFromAttacker.HasValue && dotStackList.FindAll(fromAttacker).Count >= maxStacksFromAttacker.Value)
            {
                RemoveDotStackAtServer(dotStackList.FindIndex(fromAttacker));
            }
            // A stack's damage here is damageCoefficient times damageMultiplier alone, e.g. 0.2
            // for a bleed at multiplier 1; the game also multiplies in the attacker body's damage
            // stat.
            dotStackList.Add(new DotStack
            {
                dotIndex = dotIndex,
                attackerObject = attackerObject,
                timer = duration,
                totalDuration = duration,
                damage = totalDamage.HasValue ? totalDamage.Value * dotDef.interval / duration : dotDef.damageCoefficient * damageMultiplier,
                damageType = damageType,
            });
            victimObject.GetComponent<CharacterBody>().AddBuff(dotDef.associatedBuff.buffIndex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveDotStackAtServer(int index)
        {
            DotStack stack = dotStackList[index];
            dotStackList.RemoveAt(index);
            victimObject.GetComponent<CharacterBody>().RemoveBuff(GetDotDef(stack.dotIndex).associatedBuff.buffIndex);
        }
    }

    public struct InflictDotInfo
    {
        public GameObject attackerObject;
        public GameObject victimObject;
        public DotController.DotIndex dotIndex;
        public float duration;
        public HurtBox hitHurtBox;
        public ProcChainMask procChainMask;
        public float damageMultiplier;
    }

    public class EffectData
    {
    }

    public class EffectDef
    {
        public GameObject prefab;
    }

    public static class EffectCatalog
    {
        private static readonly EffectDef[] effectDefs = { new EffectDef { prefab = new GameObject("ExplosionEffect") } };

        public static EffectDef GetEffectDef(EffectIndex effectIndex) => effectIndex >= 0 && (int)effectIndex < effectDefs.Length ? effectDefs[(int)effectIndex] : null;
    }

    public static class EffectManager
    {
        /// <summary>The prefab of every effect spawned (null for an index that has no definition).</summary>
        public static readonly List<GameObject> spawnedEffects = new List<GameObject>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            spawnedEffects.Add(effectPrefab);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            spawnedEffects.Add(EffectCatalog.GetEffectDef(effectIndex)?.prefab);
        }
    }

    /// <summary>Runs on spawned effects; it has nothing of its own to do here.</summary>
    public class EffectComponent : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
        }
    }

    public class PostProcessDuration : MonoBehaviour
    {
    }

    public class NetworkSoundEventDef : UnityEngine.Object
    {
        public NetworkSoundEventIndex index;
    }

    public static class LegacyResourcesAPI
    {
        private static readonly Dictionary<string, UnityEngine.Object> resources = new Dictionary<string, UnityEngine.Object>
        {
            ["NetworkSoundEventDefs/nseParentEggHeal"] = new NetworkSoundEventDef { name = "nseParentEggHeal", index = (NetworkSoundEventIndex)1 },
        };

        public static T Load<T>(string path) where T : UnityEngine.Object => resources.TryGetValue(path, out UnityEngine.Object found) ? found as T : null;
    }

    public static class SuppressExperience
    {
        public static bool suppressExperience;
    }

    public class TeamManager : MonoBehaviour
    {
        public static TeamManager instance;

        /// <summary>Each team's total experience, by team index.</summary>
        public readonly ulong[] teamExperience = new ulong[6];

        private void Awake()
        {
            instance = this;
        }

        public void GiveTeamExperience(TeamIndex teamIndex, ulong experience)
        {
            // Only adds to the total; the game also works out the team's new level from it.
            teamExperience[(int)teamIndex] += experience;
        }
    }

    public static class ExperienceManager
    {
        /// <summary>The experience flies to the master's team as an orb that arrives later.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AwardExperience(Vector3 origin, CharacterBody body, ulong amount)
        {
            OrbManager.instance.AddOrb(new ExperienceOrb { targetMaster = body.master, exp = amount });
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent>[] teamMembers = Enumerable.Range(0, 6).Select(team => new List<TeamComponent>()).ToArray();
        private TeamIndex team = TeamIndex.None;

        /// <summary>Setting the team moves this member from its old team's list to the new one's.</summary>
        public TeamIndex teamIndex
        {
            get => team;
            set
            {
                teamMembers[(int)team + 1].Remove(this);
                team = value;
                teamMembers[(int)team + 1].Add(this);
            }
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) => teamMembers[(int)teamIndex + 1].AsReadOnly();
    }

    public class CombatDirector : MonoBehaviour
    {
        public float monsterCredit;
        public float creditPerSecond;
        public int currentMonsterCardCost;
        public int[] monsterCardCosts = new int[0];

        public int mostExpensiveMonsterCostInDeck => monsterCardCosts.DefaultIfEmpty().Max();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            // Only accrues credit; the game's FixedUpdate also spends it on spawn attempts, so
            // here spawning happens only through direct calls to AttemptSpawnOnTarget.
            monsterCredit += creditPerSecond * Time.fixedDeltaTime;
        }

        /// <summary>With the credit for the current card, spawns a monster at the target and pays for it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AttemptSpawnOnTarget(Transform spawnTarget)
        {
            if (monsterCredit < currentMonsterCardCost)
            {
                return false;
            }
            monsterCredit -= currentMonsterCardCost;
            // The monster is a bare GameObject with only a Transform and a TeamComponent; the game
            // spawns the card's actual monster with its body and master.
            var monster = new GameObject("Monster");
            monster.transform.position = spawnTarget.position;
            monster.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            return true;
        }
    }

    /// <summary>Raises the application's loop events; the game loop (a test, the example) calls it.</summary>
    public class RoR2Application : MonoBehaviour
    {
        public static event Action onFixedUpdate;
        public static event Action onUpdate;

        public void FixedUpdate() => onFixedUpdate?.Invoke();

        public void Update() => onUpdate?.Invoke();
    }
}

namespace RoR2.Audio
{
    public enum NetworkSoundEventIndex { Invalid = -1 }

    public static class EntitySoundManager
    {
        /// <summary>Every sound played.</summary>
        public static readonly List<NetworkSoundEventIndex> soundsPlayed = new List<NetworkSoundEventIndex>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EmitSoundServer(NetworkSoundEventIndex index, GameObject obj)
        {
            soundsPlayed.Add(index);
        }
    }
}

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public HurtBox target;

        public virtual void OnArrival()
        {
        }
    }

    /// <summary>Keeps each orb in flight until the next fixed update, when it arrives.</summary>
    public class OrbManager
    {
        public static readonly OrbManager instance = new OrbManager();

        public readonly List<Orb> orbsInFlight = new List<Orb>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddOrb(Orb orb)
        {
            orbsInFlight.Add(orb);
        }

        public void FixedUpdate()
        {
            Orb[] arriving = orbsInFlight.ToArray();
            orbsInFlight.Clear();
            foreach (Orb orb in arriving)
            {
                orb.OnArrival();
            }
        }
    }

    public class GoldOrb : Orb
    {
        public uint goldAmount;

        public override void OnArrival()
        {
            target.healthComponent.body.master.money += goldAmount;
        }
    }

    public class ExperienceOrb : Orb
    {
        public CharacterMaster targetMaster;
        public ulong exp;

        public override void OnArrival()
        {
            TeamManager.instance.GiveTeamExperience(targetMaster.teamIndex, exp);
        }
    }

    /// <summary>Carries debuff stacks split off a hit to another target.</summary>
    public class VineOrb : Orb
    {
        public struct SplitDebuffInformation
        {
            public GameObject attacker;
            public BuffIndex index;
            public int count;
            public float duration;
            public ProcChainMask procChainMask;
        }

        public List<SplitDebuffInformation> splitDebuffInformation;

        /// <summary>Passes each entry's stacks to a live target: a DoT's through InflictDot, any other debuff's as timed buffs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnArrival()
        {
            CharacterBody body = target != null && target.healthComponent != null ? target.healthComponent.body : null;
            if (body == null)
            {
                return;
            }
            foreach (SplitDebuffInformation info in splitDebuffInformation)
            {
                BuffDef buffDef = BuffCatalog.GetBuffDef(info.index);
                for (int stack = 0; stack < info.count; stack++)
                {
                    if (buffDef.isDOT)
                    {
                        var inflictDotInfo = new InflictDotInfo { attackerObject = info.attacker, victimObject = body.gameObject, dotIndex = DotController.GetDotDefIndex(buffDef), duration = info.duration, hitHurtBox = target, procChainMask = info.procChainMask, damageMultiplier = 1f };
                        DotController.InflictDot(ref inflictDotInfo);
                    }
                    else
                    {
                        body.AddTimedBuff(info.index, info.duration);
                    }
                }
            }
        }
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public GameObject owner;
        public float damage;
    }

    public static class ProjectileManager
    {
        /// <summary>Every projectile fired, with its damage.</summary>
        public static readonly List<FireProjectileInfo> firedProjectiles = new List<FireProjectileInfo>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            firedProjectiles.Add(fireProjectileInfo);
        }
    }

    /// <summary>Runs when a projectile's ghost wakes; it has nothing of its own to do here.</summary>
    public class ProjectileGhostController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
        }
    }

    /// <summary>Runs when a projectile starts; it has nothing of its own to do here.</summary>
    public class ProjectileController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
        }
    }
}
