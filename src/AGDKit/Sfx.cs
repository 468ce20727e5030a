using System;
using System.Collections.Generic;
using FMODUnity;

namespace AGDKit
{
    /// <summary>2D sounds under the assets folder, played through the game's FMOD core system.</summary>
    public static class Sfx
    {
        // Keyed by the full path, so each mod's install gets its own sounds.
        private static readonly Dictionary<string, FMOD.Sound> _sounds = new Dictionary<string, FMOD.Sound>();

        /// <summary>The sound under Root/assets, created once. Throws when FMOD refuses the file.</summary>
        public static FMOD.Sound Load(string relative, bool loop)
        {
            string path = Kit.Asset(relative);
            FMOD.Sound sound;
            if (_sounds.TryGetValue(path, out sound)) { return sound; }
            FMOD.MODE mode = FMOD.MODE.CREATESAMPLE | FMOD.MODE._2D | (loop ? FMOD.MODE.LOOP_NORMAL : FMOD.MODE.LOOP_OFF);
            Check(RuntimeManager.CoreSystem.createSound(path, mode, out sound), path);
            _sounds[path] = sound;
            return sound;
        }

        /// <summary>Plays a sound once, unspatialized, loading it first if needed.</summary>
        public static void Play2D(string relative, float volume, float pitch)
        {
            FMOD.Sound sound = Load(relative, false);
            FMOD.Channel channel;
            // Started paused, so the volume and pitch are set before anything is heard.
            Check(RuntimeManager.CoreSystem.playSound(sound, default(FMOD.ChannelGroup), true, out channel), relative);
            channel.setVolume(volume);
            channel.setPitch(pitch);
            channel.setPaused(false);
        }

        private static void Check(FMOD.RESULT result, string path)
        {
            if (result != FMOD.RESULT.OK) { throw new InvalidOperationException("FMOD " + result + ": " + path); }
        }
    }
}
