// Stand-in for FMOD's core API as the game's FMOD for Unity integration hands it out
// (FMODUnity.RuntimeManager.CoreSystem). There is no sound card here: createSound reads the file,
// and a play prints what would be heard. Written from what the kit calls; not FMOD's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FMOD
{
    public enum RESULT { OK, ERR_FILE_NOTFOUND, ERR_FORMAT }

    // Nothing here reads the mode: every sound is played once, in 2D.
    public enum MODE { LOOP_OFF, LOOP_NORMAL, _2D, CREATESAMPLE }

    public struct System
    {
        /// <summary>Stand-in only: every sound started, in order.</summary>
        public static readonly List<(string File, float Volume, float Pitch)> Played = new List<(string, float, float)>();

        public RESULT createSound(string name, MODE mode, out Sound sound)
        {
            sound = default(Sound);
            if (!File.Exists(name)) { return RESULT.ERR_FILE_NOTFOUND; }
            byte[] head = new byte[12];
            using (FileStream f = File.OpenRead(name)) { f.ReadExactly(head, 0, Math.Min(12, (int)f.Length)); }
            if (Encoding.ASCII.GetString(head, 0, 4) != "RIFF" || Encoding.ASCII.GetString(head, 8, 4) != "WAVE")
            {
                return RESULT.ERR_FORMAT;
            }
            sound = new Sound { File = Path.GetFileName(name) };
            return RESULT.OK;
        }

        public RESULT playSound(Sound sound, ChannelGroup channelGroup, bool paused, out Channel channel)
        {
            channel = new Channel { Sound = sound, Volume = 1f, Pitch = 1f };
            return paused ? RESULT.OK : channel.setPaused(false);
        }
    }

    public struct Sound
    {
        internal string File;
    }

    public struct ChannelGroup { }

    public class Channel
    {
        internal Sound Sound;
        internal float Volume, Pitch;

        public RESULT setVolume(float volume) { Volume = volume; return RESULT.OK; }
        public RESULT setPitch(float pitch) { Pitch = pitch; return RESULT.OK; }

        public RESULT setPaused(bool paused)
        {
            if (!paused)
            {
                System.Played.Add((Sound.File, Volume, Pitch));
                Console.WriteLine($"[sound] {Sound.File} volume {Volume:0.00} pitch {Pitch:0.00}");
            }
            return RESULT.OK;
        }
    }
}

namespace FMODUnity
{
    public static class RuntimeManager
    {
        public static FMOD.System CoreSystem { get { return default(FMOD.System); } }
    }
}
