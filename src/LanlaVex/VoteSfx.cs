using System;
using System.Collections.Generic;
using AGDKit;

namespace LanlaVex
{
    /// <summary>The ballot's small noises: a card turning over, your vote, the countdown, the result.</summary>
    public static class VoteSfx
    {
        /// <summary>Loads every ballot sound up front.</summary>
        public static void Preload()
        {
            for (int i = 0; i < Files.Length; i++)
            {
                string id = Files[i];
                // Each load runs in its own Kit.Try, so a missing file is logged and the remaining
                // sounds still load.
                Kit.Try("sfx preload " + id, delegate { Sfx.Load(Path(id), false); });
            }
        }

        /// <summary>A card turning over; the pitch climbs with the card's place, one from the left.</summary>
        public static void Deal(int slot)
        {
            // Pitch rises by 0.03 per slot: slot 0 plays at 1.0 and slot 3 at 1.09.
            Play("deal", 0.7f, 1f + 0.03f * slot);
        }

        /// <summary>Your vote, or somebody else's: softer and a little higher.</summary>
        public static void Vote(bool mine)
        {
            Play("vote", mine ? 0.9f : 0.5f, mine ? 1f : 1.08f);
        }

        public static void Tick(int secondsLeft)
        {
            // The final second, and anything below it, ticks higher, at 1.15.
            Play("tick", 0.6f, secondsLeft <= 1 ? 1.15f : 1f);
        }

        public static void Drum()
        {
            Play("drum", 0.8f, 1f);
        }

        public static void Crown()
        {
            Play("crown", 0.9f, 1f);
        }

        private static string Path(string name)
        {
            return "sounds/" + name + ".wav";
        }

        private static void Play(string name, float volume, float pitch)
        {
            try
            {
                Sfx.Play2D(Path(name), volume, pitch);
            }
            catch (Exception e)
            {
                // Each failing sound is warned about once; later failures of the same name are
                // silent.
                if (_warned.Add(name))
                {
                    Kit.Warn("ballot sound " + name + ": " + e.Message);
                }
            }
        }

        private static readonly string[] Files = { "deal", "vote", "tick", "drum", "crown" };
        private static readonly HashSet<string> _warned = new HashSet<string>();
    }
}
