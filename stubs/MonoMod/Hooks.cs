// Stand-in for MonoMod's hook generator: hooks are kept per method, and the stand-in game runs
// its hookable methods through them (RunHooks), the latest hook outermost, each handed orig.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod.RuntimeDetour.HookGen;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out var list)) hooks[method] = list = new List<Delegate>();
            list.Add(hookDelegate);
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            if (hooks.TryGetValue(method, out var list)) list.Remove(hookDelegate);
        }

        /// <summary>Wraps orig in every hook of the method; wrap makes an orig-typed delegate that calls one hook.</summary>
        internal static TOrig RunHooks<TOrig>(MethodBase method, TOrig orig, Func<Delegate, TOrig, TOrig> wrap)
        {
            if (!hooks.TryGetValue(method, out var list)) return orig;
            foreach (var hook in list.ToList()) orig = wrap(hook, orig);
            return orig;
        }

        internal static void Reset() => hooks.Clear();
    }
}

namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_OnSkillActivated(global::RoR2.CharacterBody self, global::RoR2.GenericSkill skill);
        public delegate void hook_OnSkillActivated(orig_OnSkillActivated orig, global::RoR2.CharacterBody self, global::RoR2.GenericSkill skill);

        internal static readonly MethodBase OnSkillActivatedMethod = typeof(global::RoR2.CharacterBody).GetMethod(nameof(global::RoR2.CharacterBody.OnSkillActivated));

        public static event hook_OnSkillActivated OnSkillActivated
        {
            add { HookEndpointManager.Add(OnSkillActivatedMethod, value); }
            remove { HookEndpointManager.Remove(OnSkillActivatedMethod, value); }
        }
    }
}
