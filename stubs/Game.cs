// Stand-in (plain) for the game's own classes that the plug-in uses: the player, the enemies, the
// stats and score objects, the weapons and the settings singletons, as plain data holding the
// members that the plug-in reads, writes, calls or patches by name. A damage method lowers health
// and kills at zero, InstaKill kills, BuffAll and Sandify mark the enemy; the explosion hurts what
// stands within its radius. GameAssets fills the Addressables catalog with the few prefabs, clips
// and the picture that the plug-in looks for.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

/// <summary>
/// Each singleton base stores the component in Instance during its Awake, so Instance stays null
/// until a component of that type has awoken, and if several exist it points to whichever woke
/// last. MusicManager adds to that Awake two audio sources and starts a 90-second battle clip
/// (44100 × 90 samples at 44100 Hz). Explosion reaches the player through NewMovement.Instance and
/// scans every EnemyIdentifier in Start, then destroys itself after two seconds. GameAssets builds
/// each prefab as a new GameObject carrying one component of the named type.
/// </summary>
public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T Instance { get; private set; }
    protected virtual void Awake() { Instance = (T)this; }
}

public class NewMovement : MonoSingleton<NewMovement>
{
    public int hp = 100;
    public bool dead, sliding;
    public float walkSpeed = 750f, jumpPower = 90f;
    public GroundCheck gc = new GroundCheck();

    public void GetHurt(int damage, bool invincible)
    {
        if (dead) return;
        hp -= damage;
        if (hp <= 0) { hp = 0; dead = true; }
    }
}

public class GroundCheck : MonoBehaviour { public bool onGround = true; }

public class EnemyIdentifier : MonoBehaviour
{
    public float health = 3f;
    public bool dead, sandified, radiant;
    public string hitter = "";
    public EnemyTarget target;
    public bool ignorePlayer, attackEnemies, ignoredByEnemies;
    public float totalDamageModifier = 1f, totalSpeedModifier = 1f, totalHealthModifier = 1f;

    public void DeliverDamage(GameObject target, Vector3 force, Vector3 hitPoint, float multiplier, bool tryForExplode)
    {
        if (dead) return;
        health -= multiplier;
        if (health <= 0f) InstaKill();
    }
    public void InstaKill() { health = 0f; dead = true; }
    public void BuffAll() { radiant = true; }
    public void Sandify() { sandified = true; }
}

public class EnemyTarget
{
    public EnemyIdentifier enemyIdentifier;
    public EnemyTarget(EnemyIdentifier enemy) { enemyIdentifier = enemy; }
}

public class StatsManager : MonoSingleton<StatsManager> { public int stylePoints, kills; public float seconds; }

public class SceneHelper : MonoSingleton<SceneHelper>
{
    public static string CurrentScene => SceneManager.GetActiveScene().name;
    public static void LoadScene(string sceneName, bool noBlocker = false) => SceneManager.LoadScene(sceneName);
}

// The score screen at the end of a level; totalRank holds the rank letter, maybe in rich text.
public class FinalRank : MonoBehaviour { public string totalRank = ""; }

public class GunControl : MonoSingleton<GunControl>
{
    public int currentSlot = 1;
    public List<int> slots = new List<int> { 1, 2, 3 };
    public void SwitchWeapon(int slot) { if (slots.Contains(slot)) currentSlot = slot; }
}

public class FistControl : MonoSingleton<FistControl> { public Punch currentPunch = new Punch(); }
public class Punch : MonoBehaviour { public ItemIdentifier heldItem; public void ForceHold(ItemIdentifier item) { heldItem = item; } }
public class ItemIdentifier : MonoBehaviour { }
// The whiplash.
public class HookArm : MonoBehaviour { }

public class PrefsManager : MonoSingleton<PrefsManager>
{
    readonly Dictionary<string, int> ints = new Dictionary<string, int> { { "pixelization", 0 } };
    public int GetInt(string key, int fallback = 0) => ints.TryGetValue(key, out int v) ? v : fallback;
    public void SetInt(string key, int value) { ints[key] = value; }
}

public class OptionsManager : MonoSingleton<OptionsManager> { public float mouseSensitivity = 50f; public bool paused; }

public class MusicManager : MonoSingleton<MusicManager>
{
    public AudioSource cleanTheme, battleTheme;
    protected override void Awake()
    {
        base.Awake();
        cleanTheme = gameObject.AddComponent<AudioSource>();
        battleTheme = gameObject.AddComponent<AudioSource>();
        battleTheme.clip = AudioClip.Create("Battle Theme", 44100 * 90, 1, 44100, false);
        battleTheme.Play();
    }
}

public class WeaponCharges : MonoSingleton<WeaponCharges> { public float rev1charge = 100f, raicharge, naiheatUp, naiHeatsinks = 2f; }

public class ColorBlindSettings : MonoSingleton<ColorBlindSettings>
{
    public Color enemyColor = Color.red;
    public Color[] variationColors = { Color.white, Color.green, Color.red };
    public int refreshes;
    public void UpdateColors() { refreshes++; }
}

public class ColorBlindGet : MonoBehaviour { public int updates; public void UpdateColor() { updates++; } }
public class Projectile : MonoBehaviour { }

public class Revolver : MonoBehaviour { public bool gunReady = true; }
public class Shotgun : MonoBehaviour { public bool gunReady = true; }
public class Nailgun : MonoBehaviour { public bool canShoot = true; }
public class Railcannon : MonoBehaviour { public bool gunReady = true; }
public class RocketLauncher : MonoBehaviour { public bool readyToFire = true; }

// Hurts the player and damages the enemies within its radius on its first frame.
public class Explosion : MonoBehaviour
{
    public float maxSize = 5f, damage = 5f;
    public int playerDamage = 35;

    void Start()
    {
        NewMovement nm = NewMovement.Instance;
        if (nm != null && Vector3.Distance(nm.transform.position, transform.position) <= maxSize) nm.GetHurt(playerDamage, false);
        foreach (EnemyIdentifier e in FindObjectsOfType<EnemyIdentifier>())
            if (Vector3.Distance(e.transform.position, transform.position) <= maxSize)
                e.DeliverDamage(e.gameObject, Vector3.zero, transform.position, damage, false);
        Destroy(gameObject, 2f);
    }
}

public static class GameAssets
{
    public const string ExplosionKey = "Assets/Prefabs/Attacks and Projectiles/Explosions/Explosion.prefab";

    /// <summary>Host side: fills the Addressables catalog.</summary>
    public static void Register()
    {
        Addressables.Register(ExplosionKey, Prefab<Explosion>("Explosion"));
        foreach (string n in new[] { "Filth", "Stray", "Schism", "Virtue" })
            Addressables.Register("Assets/Prefabs/Enemies/" + n + ".prefab", Prefab<EnemyIdentifier>(n));
        foreach (string n in new[] { "V2", "Swordsmachine" })
            Addressables.Register("Assets/Prefabs/Enemies/Bosses/" + n + ".prefab", Prefab<EnemyIdentifier>(n));
        Addressables.Register("Assets/Prefabs/Items/DualWieldPowerup.prefab", Prefab<ItemIdentifier>("DualWieldPowerup"));
        Addressables.Register("Assets/Prefabs/Items/Florp Throwable.prefab", Prefab<ItemIdentifier>("Florp Throwable"));
        Addressables.Register("Assets/Textures/UI/ISeeYou.png", new Texture2D(512, 256) { name = "ISeeYou" });
        foreach (string n in new[] { "Cyber Grind", "Clair de Soleil" })
            Addressables.Register("Assets/Music/" + n + ".ogg", AudioClip.Create(n, 44100 * 120, 1, 44100, false));
    }

    static GameObject Prefab<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.AddComponent<T>();
        return go;
    }
}
