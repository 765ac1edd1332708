/*
 * Manages a dead creature's body once it is detached. FixedUpdate counts an optional fixed
 * lifetime and the time the ragdoll spends mostly under water, and asks the server to despawn the
 * creature when either count reaches sixty seconds. BeginWaterTimeout starts both timers and
 * snapshots the renderers' instanced materials. ApplyCookness then tints those materials, either
 * by blending their colour vectors or by rewriting a private readable copy of the palette texture.
 * The creature given to Initialize is read by the timer, water and capture paths, and OnDestroy
 * frees the palette copies made during capture.
 */
using UnityEngine;

namespace Behold.Pirates;

/// <summary>
/// Drives the despawn timers and the cooking tint of a pirate corpse.
/// </summary>
internal sealed class PirateCollectibleVisual : MonoBehaviour
{
    /// <summary>
    /// Seconds of continuous submersion, counted in fixed steps, before TryDespawn is called; the
    /// counter is clamped to this value.
    /// </summary>
    private const float UnderwaterTimeout = 60f;
    /// <summary>
    /// Seconds a detached corpse exists, whether or not it is in water, when BeginWaterTimeout was
    /// asked to expire it.
    /// </summary>
    private const float StreamCorpseLifetime = 60f;
    /// <summary>
    /// Empty until BeginWaterTimeout supplies the ragdoll parts, so IsInWater can loop over it
    /// without a null check.
    /// </summary>
    private Rigidbody[] _ragdollBodies = new Rigidbody[0];
    private Creature _creature;
    private float _underwaterElapsed;
    private float _streamLifetimeElapsed;
    private bool _waterTimeoutEnabled;
    private bool _streamLifetimeEnabled;
    private bool _corpsePhysicsActivated;
    /// <summary>
    /// Shader property IDs whose vector values are saved per material and blended towards the
    /// cooked and burnt vectors; a material needs at least one of them to be tinted at all.
    /// </summary>
    private static readonly int[] PlayerColorProperties =
    {
        ShaderManager.PlayerSkinID,
        ShaderManager.PlayerPrimaryColorID,
        ShaderManager.PlayerSecondColorID,
        ShaderManager.PlayerThirdColorID
    };
    private static readonly int ColorsTextureProperty = Shader.PropertyToID("_Colors");
    /// <summary>
    /// Targets for the colour properties: cookness from 0 to 1 blends towards the first, and from 1
    /// to 2 towards the second.
    /// </summary>
    private static readonly Vector4 CookedColorUv = new Vector4(0.14f, 0.42f, 0f, 0f);
    private static readonly Vector4 BurntColorUv = new Vector4(0.1f, 0.88f, 0f, 0f);
    /// <summary>
    /// Base tints for palette texels, which ApplyCookedPalette scales by each texel's brightness.
    /// </summary>
    private static readonly Color CookedBrown = new Color(0.58f, 0.25f, 0.07f, 1f);
    private static readonly Color BurntBrown = new Color(0.07f, 0.025f, 0.008f, 1f);
    private readonly System.Collections.Generic.List<CookMaterialState> _cookMaterials = new System.Collections.Generic.List<CookMaterialState>();

    /// <summary>
    /// Per-material snapshot, so every tint is computed from the original values instead of
    /// building on the previous tint.
    /// </summary>
    private sealed class CookMaterialState
    {
        public Material Material;
        public Texture OriginalPalette;
        public Texture2D CookedPalette;
        public Color[] OriginalPaletteColors;
        public readonly System.Collections.Generic.Dictionary<int, Vector4> OriginalColors = new System.Collections.Generic.Dictionary<int, Vector4>();
    }

    public int AppearanceSeed
    {
        get;
        private set;
    }

    public bool IsDetachedCorpse
    {
        get;
        private set;
    }

    /// <summary>
    /// Binds the creature only on the first call. Later calls keep that creature and overwrite the
    /// seed only when a non-zero one is given, so the default of 0 never erases a seed set earlier.
    /// </summary>
    public void Initialize(Creature creature, int appearanceSeed = 0)
    {
        if (_creature)
        {
            if (appearanceSeed != 0)
                AppearanceSeed = appearanceSeed;
            return;
        }
        _creature = creature;
        AppearanceSeed = appearanceSeed;
    }

    /// <summary>
    /// Marks this body as a detached corpse and starts its underwater timer,
    /// plus an optional lifetime after which it is removed.
    /// </summary>
    public void BeginWaterTimeout(Rigidbody[] ragdollBodies, bool expireAfterLifetime = false)
    {
        IsDetachedCorpse = true;
        // A null array becomes empty, which makes IsInWater fall back to the creature's rig.
        _ragdollBodies = ragdollBodies ?? new Rigidbody[0];
        _waterTimeoutEnabled = true;
        _underwaterElapsed = 0f;
        _streamLifetimeEnabled = expireAfterLifetime;
        _streamLifetimeElapsed = 0f;
        _corpsePhysicsActivated = false;
        // Capture and the first tint run after IsDetachedCorpse is set, because ApplyCookness
        // ignores calls before that.
        CaptureCookMaterials();
        ApplyCookness(_creature.Cookness);
    }

    /// <summary>
    /// Tints the corpse's instanced materials from cooked towards burnt.
    /// Only detached corpses are affected.
    /// </summary>
    public void ApplyCookness(float cookness)
    {
        if (!IsDetachedCorpse)
            return;
        // Recaptures when nothing was kept, so a body without player colour properties rescans on
        // every call.
        if (_cookMaterials.Count == 0)
            CaptureCookMaterials();

        // Cookness is split into two ramps. For cookness 1.5, cookedProgress is 1 and
        // burntProgress is 0.5, so the result lies halfway between fully cooked and fully burnt;
        // negative values leave the originals.
        float cookedProgress = Mathf.Clamp01(cookness);
        float burntProgress = Mathf.Clamp01(cookness - 1f);
        foreach (CookMaterialState state in _cookMaterials)
        {
            if (!state.Material)
                continue;
            // Materials with a usable palette copy are tinted through the texture, and their
            // colour vectors are left unchanged.
            if (state.CookedPalette && state.OriginalPaletteColors != null)
            {
                ApplyCookedPalette(state, cookedProgress, burntProgress);
                continue;
            }

            foreach (System.Collections.Generic.KeyValuePair<int, Vector4> originalColor in state.OriginalColors)
            {
                // Always blends from the stored original, so a later call with a lower cookness
                // restores the earlier colours.
                Vector4 cooked = Vector4.Lerp(originalColor.Value, CookedColorUv, cookedProgress);
                state.Material.SetVector(originalColor.Key, Vector4.Lerp(cooked, BurntColorUv, burntProgress));
            }
        }
    }

    /// <summary>
    /// Palette copies made by CopyPalette belong to this component, so each kept copy is destroyed
    /// here.
    /// </summary>
    private void OnDestroy()
    {
        foreach (CookMaterialState state in _cookMaterials)
        {
            if (state.CookedPalette)
                Destroy(state.CookedPalette);
        }
        _cookMaterials.Clear();
    }

    /// <summary>
    /// Returns true once after each BeginWaterTimeout, so a caller can run its corpse physics setup
    /// a single time.
    /// </summary>
    public bool TryActivateCorpsePhysics()
    {
        if (_corpsePhysicsActivated)
            return false;

        _corpsePhysicsActivated = true;
        return true;
    }

    /// <summary>
    /// Enabling or disabling restarts the submersion count, so time spent inactive never counts
    /// towards a despawn.
    /// </summary>
    private void OnEnable()
    {
        ResetWaterTimeout();
    }

    private void OnDisable()
    {
        ResetWaterTimeout();
    }

    /// <summary>
    /// Corpses vanish after remaining submerged for a minute, or after their
    /// lifetime when that is enabled.
    /// </summary>
    private void FixedUpdate()
    {
        // Both timers pause while the creature is missing or deinitializing.
        if (!_creature || _creature.IsDeinitializing)
            return;
        if (_streamLifetimeEnabled)
        {
            // The lifetime check runs before the water check and returns, so an expired lifetime
            // takes priority.
            _streamLifetimeElapsed = Mathf.Min(
                _streamLifetimeElapsed + Time.fixedDeltaTime,
                StreamCorpseLifetime);
            if (_streamLifetimeElapsed >= StreamCorpseLifetime)
            {
                TryDespawn();
                return;
            }
        }
        if (!_waterTimeoutEnabled)
            return;
        // Surfacing for even one fixed step restarts the full sixty-second count.
        if (!IsInWater())
        {
            ResetWaterTimeout();
            return;
        }

        _underwaterElapsed = Mathf.Min(_underwaterElapsed + Time.fixedDeltaTime, UnderwaterTimeout);
        if (_underwaterElapsed >= UnderwaterTimeout)
            TryDespawn();
    }

    /// <summary>
    /// Only the server tears down a NetworkObject.
    /// </summary>
    private void TryDespawn()
    {
        // Clients run the same timers, but only an initialized server instance performs the
        // despawn.
        if (_creature.IsServerInitialized
            && Server.Instance
            && Server.Instance.IsServerInitialized)
            Server.Instance.Despawn(_creature.gameObject);
    }

    private bool IsInWater()
    {
        // Held, stored or boat-carried corpses never count as submerged.
        if (_creature.HasPlayerHolder
            || _creature.IsInInventory
            || _creature.BirdHolder
            || _creature.RigidbodySync.OnBoat)
            return false;

        // Destroyed parts are skipped, so they count as neither eligible nor submerged.
        int eligibleBodies = 0;
        int submergedBodies = 0;
        foreach (Rigidbody body in _ragdollBodies)
        {
            if (!body)
                continue;
            eligibleBodies++;
            if (WaterManager.IsUnderWater(body.worldCenterOfMass))
                submergedBodies++;
        }

        // With no usable ragdoll parts, the creature's rig decides alone.
        if (eligibleBodies == 0)
            return WaterManager.IsUnderWater(_creature.Rig.worldCenterOfMass);
        // At least three quarters of the live parts must be under water, compared in integers: 3
        // of 4 gives 12 >= 12 and counts, while 3 of 5 gives 12 < 15 and does not.
        return submergedBodies * 4 >= eligibleBodies * 3;
    }

    /// <summary>
    /// Zeroes only the submersion counter; the lifetime counter keeps running.
    /// </summary>
    public void ResetWaterTimeout()
    {
        _underwaterElapsed = 0f;
    }

    private void CaptureCookMaterials()
    {
        _cookMaterials.Clear();
        if (!_creature)
            return;

        foreach (Renderer renderer in _creature.GetComponentsInChildren<Renderer>(true))
        {
            // Inactive children are searched, but disabled renderers are skipped, so their
            // materials are never tinted.
            if (!renderer || !renderer.enabled)
                continue;
            // Renderer.materials creates per-renderer instances and never
            // touches shared assets.
            foreach (Material material in renderer.materials)
            {
                if (!material)
                    continue;

                var state = new CookMaterialState { Material = material };
                // OriginalPaletteColors stays null when copying fails, which sends ApplyCookness
                // down the colour-vector path for that material.
                if (material.HasProperty(ColorsTextureProperty))
                {
                    state.OriginalPalette = material.GetTexture(ColorsTextureProperty);
                    state.CookedPalette = CopyPalette(state.OriginalPalette);
                    if (state.CookedPalette)
                        state.OriginalPaletteColors = state.CookedPalette.GetPixels();
                }
                foreach (int property in PlayerColorProperties)
                {
                    if (material.HasProperty(property))
                        state.OriginalColors[property] = material.GetVector(property);
                }
                // Only materials with player colour properties are kept, so a palette-only
                // material is never tinted and its palette copy is destroyed.
                if (state.OriginalColors.Count > 0)
                    _cookMaterials.Add(state);
                else if (state.CookedPalette)
                    Destroy(state.CookedPalette);
            }
        }
    }

    /// <summary>
    /// Remaps every palette texel into a cooked-brown and then charcoal ramp,
    /// keeping its brightness and alpha, and applies it to this instance's
    /// private palette copy.
    /// </summary>
    private static void ApplyCookedPalette(CookMaterialState state, float cookedProgress, float burntProgress)
    {
        if (!state.Material || !state.CookedPalette || state.OriginalPaletteColors == null)
            return;

        // At zero cookness the original texture is restored instead of writing an identical copy,
        // which also skips the per-texel work.
        if (cookedProgress <= 0f)
        {
            state.Material.SetTexture(ColorsTextureProperty, state.OriginalPalette);
            return;
        }

        Color[] cooked = new Color[state.OriginalPaletteColors.Length];
        for (int i = 0; i < cooked.Length; i++)
        {
            Color original = state.OriginalPaletteColors[i];
            // Brightness is the largest channel, mapped to a multiplier from 0.35 to 1.45: white
            // scales the brown by 1.45, black by 0.35, and a 0.5 grey by 0.9.
            float luminance = Mathf.Max(original.r, Mathf.Max(original.g, original.b));
            Color cookedTexel = CookedBrown * Mathf.Lerp(0.35f, 1.45f, luminance);
            cookedTexel.a = original.a;
            Color burntTexel = BurntBrown * Mathf.Lerp(0.35f, 1.45f, luminance);
            burntTexel.a = original.a;

            // The cooked blend is computed first and then blended towards burnt, matching the
            // two-stage ramp used for colour vectors.
            cooked[i] = Color.Lerp(
                Color.Lerp(original, cookedTexel, cookedProgress),
                burntTexel,
                burntProgress);
        }

        state.CookedPalette.SetPixels(cooked);
        // The texture stays readable so later calls can write new pixels into the same copy.
        state.CookedPalette.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        state.Material.SetTexture(ColorsTextureProperty, state.CookedPalette);
    }

    private static Texture2D CopyPalette(Texture source)
    {
        if (!source || source.width <= 0 || source.height <= 0)
            return null;

        // The source is blitted to a temporary linear RGBA target, because its own pixels may not
        // be readable from the CPU; ReadPixels then copies them into a new texture.
        RenderTexture rgbaTarget = RenderTexture.GetTemporary(
            source.width,
            source.height,
            0,
            RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.Linear);
        // ReadPixels reads from the active render texture, so the previous one is saved, and the
        // finally block restores it and releases the temporary even on failure.
        RenderTexture previous = RenderTexture.active;
        try
        {
            Graphics.Blit(source, rgbaTarget);
            RenderTexture.active = rgbaTarget;
            var copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, true)
            {
                name = source.name + " (Pirate Cooked)",
                filterMode = source.filterMode,
                wrapMode = source.wrapMode
            };
            copy.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
            copy.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return copy;
        }
        catch (System.Exception error)
        {
            // A failure is logged and returns null, which leaves that material on the
            // colour-vector path.
            Plugin.Log.LogWarning("Could not prepare pirate cooking palette: " + error.Message);
            return null;
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rgbaTarget);
        }
    }
}
