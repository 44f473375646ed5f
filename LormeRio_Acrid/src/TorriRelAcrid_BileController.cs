/*
 * Makes a character model glow when its body uses a skill. After a 15-frame delay, Start reads
 * config and, if the feature is enabled, Register adds a cloned glow material to the model as a
 * temporary overlay. After another 15 frames, Start fetches the overlay's material instance and
 * attaches a global skill-activation hook. Each skill use by this body calls TriggerBileGlow,
 * which sets the base, target and progress fields that FixedUpdate uses. FixedUpdate ramps two
 * shader offsets up, holds them while grounded, then ramps them back down.
 */
using System.Collections;
using System.Collections.Generic;
using MonoMod.RuntimeDetour;
using EntityStates;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using RoR2.Orbs;
using RoR2.Audio;
using RoR2.Navigation;
using RoR2.CharacterAI;
using RoR2.Projectile;
using LormeRio_Core;

namespace LormeRio_Acrid
{
    public class TorriRelAcrid_BileController : MonoBehaviour
    {
        /// <summary>
        /// Inspector defaults only; SetVariableFromConfig overwrites all four from config before
        /// any is used.
        /// </summary>
        [Header("Bile Offset Values")]
        [SerializeField] private float greenMin = -1f;
        [SerializeField] private float greenMax = 0.25f;
        [SerializeField] private float whiteMin = 0.16f;
        [SerializeField] private float whiteMax = 0.56f;

        [Header("Transition Settings")]
        public float holdDuration = 1.5f;

        /// <summary>
        /// Starts at 1, so FixedUpdate runs no transition until TriggerBileGlow resets it to 0.
        /// </summary>
        private float transitionProgress = 1f;
        private float transitionDuration = 0.25f;
        /// <summary>
        /// This initial value is never read: isHolding starts false, and TriggerBileGlow sets
        /// holdTimer before setting isHolding.
        /// </summary>
        private float holdTimer = 20f;

        private string GlowMatPath = "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoAcrid/AcridNeo2GlowMat.mat";

        public TemporaryOverlayInstance BileGlowOverlay;

        private CharacterModel characterModel;
        private bool ConsoleDebug;
        private CharacterBody charBody;

        /// <summary>
        /// CloneGlowMat is the copy handed to the overlay; InstancedCloneMat is the overlay's
        /// materialInstance, which FixedUpdate writes to.
        /// </summary>
        private Material CloneGlowMat;
        public Material InstancedCloneMat;

        private bool isHolding = false;

        /// <summary>
        /// Shader float properties holding the two gradient offsets; writes are skipped on a
        /// material that lacks them.
        /// </summary>
        private const string PropGreen = "_Heat2offset";
        private const string PropWhite = "_Heat3offset";

        /// <summary>
        /// For each offset, FixedUpdate interpolates current from base toward target; rebasing to
        /// current before each new ramp keeps the value continuous.
        /// </summary>
        private float currentGreen;
        private float baseGreen;
        private float targetGreen;

        private float currentWhite;
        private float baseWhite;
        private float targetWhite;

        private IEnumerator Start()
        {
            // Fifteen null yields delay the CharacterModel lookup by fifteen frames.
            for (int i = 0; i < 15; i++) yield return null;

            characterModel = GetComponentInParent<CharacterModel>();

            SetVariableFromConfig();

            if (!CorePlugin.Acrid_AshenOne_Enabled.Value)
            {
                // Disabling stops FixedUpdate, and the coroutine ends here, so neither the overlay
                // nor the skill hook is set up.
                this.enabled = false;
                yield break;
            }

            Register();

            ConsoleDebug = CorePlugin.ConsoleDebug_Enabled.Value;

            if (characterModel && characterModel.body != null)
            {
                charBody = characterModel.body;

                // A second fifteen-frame wait comes before reading the overlay's materialInstance.
                for (int i = 0; i < 15; i++) yield return null;

                InstancedCloneMat = GetInstancedMat();

                if (InstancedCloneMat)
                {
                    // The poison colour is set on the overlay's instance, which is the material
                    // FixedUpdate animates, not on CloneGlowMat.
                    InstancedCloneMat.SetColor("_Heat2Color", CorePlugin.Acrid_AshenOne_PoisonColor.Value);
                    // The hook is static and fires for every body's skills, so each controller
                    // adds its own handler and filters by body. It is attached only when the
                    // instance material exists, because FixedUpdate writes to it once a glow is
                    // triggered.
                    On.RoR2.CharacterBody.OnSkillActivated += OnSkillActivated;
                }
                else
                {
                    LormeRio_AcridPlugin.InstanceLogger.LogError("LormeRioAcrid_BileController: Failed to find instanced material");

                    yield break;
                }
            }
        }

        private void SetVariableFromConfig()
        {
            holdDuration = CorePlugin.Acrid_AshenOne_PoisonHold_Duration.Value;

            whiteMin = CorePlugin.Acrid_AshenOne_WhiteGradient_Min.Value;
            whiteMax = CorePlugin.Acrid_AshenOne_WhiteGradient_Max.Value;
            greenMin = CorePlugin.Acrid_AshenOne_PoisonGradient_Min.Value;
            greenMax = CorePlugin.Acrid_AshenOne_PoisonGradient_Max.Value;
        }

        private void Register()
        {
            // A missing material logs an error and returns before any overlay is created, leaving
            // BileGlowOverlay unset.
            Material OriMat = LormeRio_AcridPlugin.assetBundle.LoadAsset<Material>(GlowMatPath);
            if (OriMat == null)
            {
                LormeRio_AcridPlugin.InstanceLogger.LogError("LormeRioAcrid_BileController: " + "Failed to load material at " + GlowMatPath);

                return;
            }
            if (ConsoleDebug) LormeRio_AcridPlugin.InstanceLogger.LogWarning("Mat Glow Obtained");

            // Green and white start at their minimum in all three slots, so the first ramp begins
            // from the resting state.
            currentGreen = greenMin;
            baseGreen = greenMin;
            targetGreen = greenMin;

            currentWhite = whiteMin;
            baseWhite = whiteMin;
            targetWhite = whiteMin;

            // new Material(OriMat) copies the bundle asset, so offset and name changes leave the
            // loaded original untouched.
            CloneGlowMat = new Material(OriMat);
            CloneGlowMat.name += " (Instance)";

            // Initialize the material properties before applying the overlay
            if (CloneGlowMat.HasProperty(PropGreen))
                CloneGlowMat.SetFloat(PropGreen, currentGreen);

            if (CloneGlowMat.HasProperty(PropWhite))
                CloneGlowMat.SetFloat(PropWhite, currentWhite);

            // An overlay already assigned in the inspector is kept; otherwise one is created on
            // the model's object, given the cloned material and attached to the model.
            if (BileGlowOverlay == null)
            {
                TemporaryOverlayInstance temporaryOverlayInstance = TemporaryOverlayManager.AddOverlay(characterModel.gameObject);
                temporaryOverlayInstance.originalMaterial = CloneGlowMat;
                temporaryOverlayInstance.inspectorCharacterModel = characterModel;
                temporaryOverlayInstance.assignedCharacterModel = characterModel;
                temporaryOverlayInstance.AddToCharacterModel(characterModel);

                BileGlowOverlay = temporaryOverlayInstance;

                if (ConsoleDebug) LormeRio_AcridPlugin.InstanceLogger.LogWarning("Mat Overlay On");
            }
        }

        /// <summary>
        /// Requires BileGlowOverlay to be set, which Register does when the glow material loads.
        /// </summary>
        private Material GetInstancedMat()
        {
            return BileGlowOverlay.materialInstance;
        }

        /// <summary>
        /// orig runs first so the skill behaves as usual; the glow starts only when the activating
        /// body is this model's body.
        /// </summary>
        private void OnSkillActivated(On.RoR2.CharacterBody.orig_OnSkillActivated orig, CharacterBody self, GenericSkill skill)
        {
            orig(self, skill);

            if (characterModel != null && characterModel.body == self)
            {
                TriggerBileGlow();
            }
        }

        /// <summary>
        /// Ramps both offsets from their present values to their maximum in 0.15 s and restarts the
        /// hold. Example: a skill used while currentGreen is 0.1 during a fade ramps from 0.1 to
        /// greenMax instead of jumping. Repeated skills keep restarting holdTimer.
        /// </summary>
        public void TriggerBileGlow()
        {
            baseGreen = currentGreen;
            baseWhite = currentWhite;

            // Set very fast transition to beginning spit animation
            targetGreen = greenMax;
            targetWhite = whiteMax;
            transitionDuration = 0.15f;
            transitionProgress = 0f;
            isHolding = true;
            holdTimer = holdDuration;
        }

        private void FixedUpdate()
        {
            // Handle glow transition (spring-in)
            if (transitionProgress < 1f)
            {
                // Inside FixedUpdate, Time.deltaTime returns the fixed step, so progress grows by
                // step/duration. With a 0.02 s step and a 0.15 s duration, t rises about 0.13 per
                // step and reaches 1 on the eighth step, with Clamp01 capping the overshoot.
                // Example: base -1, target 0.25 and t 0.5 give -0.375.
                transitionProgress += Time.deltaTime / transitionDuration;

                float t = Mathf.Clamp01(transitionProgress);
                currentGreen = Mathf.Lerp(baseGreen, targetGreen, t);
                currentWhite = Mathf.Lerp(baseWhite, targetWhite, t);

                if (InstancedCloneMat.HasProperty(PropGreen))
                    InstancedCloneMat.SetFloat(PropGreen, currentGreen);

                if (InstancedCloneMat.HasProperty(PropWhite))
                    InstancedCloneMat.SetFloat(PropWhite, currentWhite);
            }

            // Handle hold and transition down (spring-out)
            if (isHolding)
            {
                // The hold timer only counts down while grounded, so time in the air extends the
                // glow. When it expires, the offsets ramp from their current values back to the
                // minimum over 0.5 s.
                if(charBody.characterMotor.isGrounded)
                {
                    holdTimer -= Time.deltaTime;
                    if (holdTimer <= 0f)
                    {
                        baseGreen = currentGreen;
                        baseWhite = currentWhite;

                        targetGreen = greenMin;
                        targetWhite = whiteMin;
                        transitionDuration = 0.5f;
                        transitionProgress = 0f;
                        isHolding = false;
                    }
                }
            }
        }

        /// <summary>
        /// Removes this instance's handler from the static hook and destroys both materials this
        /// component references.
        /// </summary>
        private void OnDestroy()
        {
            On.RoR2.CharacterBody.OnSkillActivated -= OnSkillActivated;
            if (CloneGlowMat != null)
            {
                Destroy(CloneGlowMat);
            }
            if (InstancedCloneMat != null)
            {
                Destroy(InstancedCloneMat);
            }
        }
    }
}
