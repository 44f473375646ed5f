using System.Collections;
using System.Collections.Generic;
using LormeRio_Core;
using RoR2;
using UnityEngine;
using static GardeNex.GardeNexPlugin;

namespace GardeNex
{
    public class Arti2_ColorController : MonoBehaviour
    {
        private CharacterModel characterModel;
        private bool ConsoleDebug;

        [Header("Transition Settings")]
        public float holdDuration = 1.5f;
        
        // We track which materials we own and are responsible for changing
        private List<ManagedMaterial> managedMaterials = new List<ManagedMaterial>();

        // Track materials we created at runtime so we can clean them up later
        private List<Material> instantiatedMaterials = new List<Material>();

        // Animation state
        /// <summary>
        /// A transitionProgress of 1 means idle, so no lerping happens until a skill triggers.
        /// </summary>
        private float transitionProgress = 1f;
        private float transitionDuration = 0.25f;
        private float holdTimer = 20f;
        private bool isHolding;

        private (string Keyword, Color Cloth, Color Crystal)[] ElementRules;

        IEnumerator Start()
        {
            // Waits fifteen frames before reading settings or looking up the model, so both are in
            // place by the time this runs.
            for (int i = 0; i < 15; i++)
                yield return null;

            // With the swapper off, Start ends here: no material is copied and no skill hook is
            // added.
            if (!CorePlugin.Artificer_AstroDeus_Enabled.Value)
            {
                this.enabled = false;
                yield break;
            }

            ConsoleDebug = CorePlugin.ConsoleDebug_Enabled.Value;
            characterModel = GetComponentInParent<CharacterModel>();

            if (characterModel && characterModel.body != null)
            {                
                SetupAndDuplicateMaterials();
                ElementRules = CorePlugin.GetArtificerElementRules();
                On.RoR2.CharacterBody.OnSkillActivated += OnSkillActivated;
            }
        }

        private void OnSkillActivated(On.RoR2.CharacterBody.orig_OnSkillActivated orig, CharacterBody self, GenericSkill skill)
        {
            // The original runs first and always, so the skill activates whether or not a color
            // rule matches.
            orig(self, skill);

            // The hook is static and fires for every CharacterBody in the game, so only skills
            // from the body this model belongs to are handled.
            if (characterModel.body == self && skill.skillDef != null)
            {
                string fullSkillString = skill.skillDef.skillNameToken;
                if (ConsoleDebug) InstanceLogger.LogWarning("Skill Token Is: " + fullSkillString);

                // Check rules in the exact order you added them (Top to Bottom)
                foreach (var rule in ElementRules)
                {
                    // This is a case-insensitive substring test on the skill's name token. The
                    // first matching rule wins, so the order of ElementRules decides which one
                    // applies when several keywords match. A token that matches no rule leaves the
                    // colors as they are.
                    if (fullSkillString.IndexOf(rule.Keyword, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        TriggerSkillColors(rule.Cloth, rule.Crystal, 0.15f);
                        return; // Exit the loop immediately once a match is found!
                    }
                }
            }
        }

        private void SetupAndDuplicateMaterials()
        {
            var rendererInfos = characterModel.baseRendererInfos;

            for (int i = 0; i < rendererInfos.Length; i++)
            {
                var renderInfo = rendererInfos[i];
                if (renderInfo.defaultMaterial != null)
                {
                    // The " (Instance)" suffix is stripped so a material matches by name whether
                    // it is the shared asset or a per-renderer instance.
                    string materialName = renderInfo.defaultMaterial.name.Replace(" (Instance)", "");

                    // Identify which properties hold our target colors
                    string colorProperty = null;
                    
                    if (materialName.Contains("TorriRelArti2Cloth") || materialName.Contains("TorriRelArti2Crystal"))
                        colorProperty = "_Color"; // Tint color on GardeNex
                    
                    // If it matches one of our materials, duplicate it
                    if (colorProperty != null)
                    {
                        // Each matching material is copied, so recoloring never touches the shared
                        // asset that other models use. The copy is written back through the array
                        // index, so the model's stored entry changes as well as the live renderer.
                        Material customMaterial = new Material(renderInfo.defaultMaterial);

                        // Track it for cleanup
                        instantiatedMaterials.Add(customMaterial);

                        // Assign the new clean duplicate to both the CharacterModel data and the Renderer
                        rendererInfos[i].defaultMaterial = customMaterial;
                        if (renderInfo.renderer) 
                        {
                            renderInfo.renderer.material = customMaterial; 
                        }

                        // If the shader has no "_Color" property, white is used as the starting
                        // point. The color is then never written back, because the same check
                        // guards SetColor.
                        Color initialColor = customMaterial.HasProperty(colorProperty) ? customMaterial.GetColor(colorProperty) : Color.white;

                        // Add to our management list
                        managedMaterials.Add(new ManagedMaterial
                        {
                            material = customMaterial,
                            propertyName = colorProperty,
                            defaultColor = initialColor,
                            baseColor = initialColor,
                            currentColor = initialColor,
                            targetColor = initialColor
                        });
                    }
                }
            }
        }
        
        public void TriggerSkillColors(Color clothColor, Color crystalColor, float duration)
        {
            foreach (var matData in managedMaterials)
            {
                // We want to start transitioning from whatever we are currently holding.
                // This prevents jumpy snapping if a new skill is triggered mid-transition.
                matData.baseColor = matData.currentColor;

                // This relies on the copy keeping the source material's name. A managed material
                // that matches neither name keeps its previous target.
                if (matData.material.name.Contains("TorriRelArti2Cloth"))
                    matData.targetColor = clothColor;
                else if (matData.material.name.Contains("TorriRelArti2Crystal"))
                    matData.targetColor = crystalColor;
            }

            // Restarting the fade-in also resets the hold timer. Repeated skills therefore extend
            // the held color instead of stacking timers.
            transitionDuration = duration;
            transitionProgress = 0f; // Restart the transition
            isHolding = true;        // Enable the hold timer
            holdTimer = holdDuration; // Reset the hold timer
        }

        void FixedUpdate()
        {
            // Handle Lerping
            if (transitionProgress < 1f)
            {
                // Inside FixedUpdate, Time.deltaTime returns the fixed step. With a 0.02 s step
                // and 0.15 s duration, t reaches 1 after about 8 steps.
                transitionProgress += Time.deltaTime / transitionDuration;
                float t = Mathf.Clamp01(transitionProgress);
                
                foreach (var matData in managedMaterials)
                {
                    matData.currentColor = Color.Lerp(matData.baseColor, matData.targetColor, t);
                    
                    // Check if material has the property before setting it.
                    if (matData.material.HasProperty(matData.propertyName))
                    {
                        matData.material.SetColor(matData.propertyName, matData.currentColor);
                    }
                }
            }

            // Handle Hold Timer
            if (isHolding)
            {
                // The hold timer runs at the same time as the fade-in. The 1.5 s hold therefore
                // includes the 0.15 s transition in.
                holdTimer -= Time.deltaTime;
                if (holdTimer <= 0f)
                {
                    // The hold time ran out! Set up the transition back to default.
                    foreach (var matData in managedMaterials)
                    {
                        // The fade back starts from the current color, in case a transition was
                        // still running.
                        matData.baseColor = matData.currentColor;
                        matData.targetColor = matData.defaultColor;
                    }

                    // The return to the default colors takes 0.5 s, which is slower than the 0.15
                    // s fade-in.
                    transitionDuration = 0.5f;
                    transitionProgress = 0f;
                    isHolding = false;
                }
            }
        }

        /// <summary>
        /// Ensures that we clean up our runtime-created materials when this component is destroyed.
        /// </summary>
        void OnDestroy()
        {
            // The handler is removed from the static event, so a destroyed component is no longer
            // called.
            On.RoR2.CharacterBody.OnSkillActivated -= OnSkillActivated;

            foreach (var mat in instantiatedMaterials)
            {
                if (mat != null)
                {
                    // Runtime-created materials are not freed with their GameObject, so the copies
                    // are destroyed explicitly.
                    Destroy(mat);
                }
            }

            instantiatedMaterials.Clear();
            managedMaterials.Clear();
        }
        
        // Helper class to keep track of the material and its state
        private class ManagedMaterial
        {
            public Material material;
            public string propertyName;
            /// <summary>
            /// baseColor is where the current transition started, and targetColor is where it ends.
            /// </summary>
            public Color baseColor = Color.white;      // Where it was at the start
            public Color defaultColor = Color.white;   // Where it wants to eventually go
            public Color currentColor = Color.white;   // What it is right now (for the Lerp)
            public Color targetColor = Color.white;    // Where this specific active transition is aiming
        }
    }
}
