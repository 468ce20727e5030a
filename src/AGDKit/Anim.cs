using System.Collections.Generic;
using System.Linq;
using Items;
using UnityEngine;

namespace AGDKit
{
    /// <summary>
    /// Reads and replaces clips in an item's animator override controller. Items are addressed by
    /// their asset name through <see cref="Kit.FindItem"/>.
    /// </summary>
    public static class Anim
    {
        /// <summary>Clip an item's controller plays for a slot, or null.</summary>
        public static AnimationClip Clip(string itemName, string slot)
        {
            Item item = Kit.FindItem(itemName);
            if (item == null || item.OverrideController == null)
            {
                Kit.Warn("Anim.Clip: no item/controller " + itemName);
                return null;
            }
            List<KeyValuePair<AnimationClip, AnimationClip>> overrides =
                new List<KeyValuePair<AnimationClip, AnimationClip>>();
            // GetOverrides gives one pair per clip of the base controller: Key is the original
            // clip, Value is its override or null.
            item.OverrideController.GetOverrides(overrides);
            foreach (KeyValuePair<AnimationClip, AnimationClip> kv in overrides)
            {
                if (kv.Key != null && kv.Key.name == slot)
                {
                    // A null Value means the slot is not overridden, so the controller plays the
                    // original clip.
                    return kv.Value ?? kv.Key;
                }
            }
            Kit.Warn("Anim.Clip: slot " + slot + " not found on " + itemName);
            return null;
        }

        /// <summary>
        /// New override controller = base controller with extra/replaced clips. Unknown slot names are
        /// skipped with a warning so a typo cannot silently break a weapon.
        /// </summary>
        public static AnimatorOverrideController Override(
            AnimatorOverrideController baseOc,
            Dictionary<string, AnimationClip> slots,
            string name)
        {
            // The new controller shares the base's underlying controller and starts with none of
            // its overrides. baseOc must not be null.
            AnimatorOverrideController oc = new AnimatorOverrideController(baseOc.runtimeAnimatorController);
            oc.name = name;
            List<KeyValuePair<AnimationClip, AnimationClip>> overrides =
                new List<KeyValuePair<AnimationClip, AnimationClip>>();
            baseOc.GetOverrides(overrides);
            for (int i = 0; i < overrides.Count; i++)
            {
                AnimationClip repl;
                // A slot mapped to null keeps the base pair, so the base override carries over
                // unchanged.
                if (overrides[i].Key != null &&
                    slots.TryGetValue(overrides[i].Key.name, out repl) &&
                    repl != null)
                {
                    overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(overrides[i].Key, repl);
                }
            }
            oc.ApplyOverrides(overrides);

            // Checked by name against every original clip. A known slot given a null clip is not
            // warned about.
            foreach (string s in slots.Keys)
            {
                if (!overrides.Any(p => p.Key != null && p.Key.name == s))
                {
                    Kit.Warn("Anim.Override: unknown slot " + s);
                }
            }
            return oc;
        }

        /// <summary>Slot keys of the generic guard layer.</summary>
        public static class Slots
        {
            /// <summary>
            /// These must match the original clip names exactly, because both Clip and Override
            /// compare by name.
            /// </summary>
            public const string Idle = "root|Idle-NonOrnate";
            public const string Move = "root|ForwardMovement(ArmsTest2)";
            public const string Aim = "Aiming_NoItem";
            public const string Use = "Using_NoItem";
            public const string UsePhase2 = "UsingPhase2_NoItem";
            public const string UsePhase3 = "UsingPhase3_NoItem";
        }
    }
}
