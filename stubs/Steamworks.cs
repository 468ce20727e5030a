// Stand-in for the Steamworks.NET API, as far as the mod reads it: a friend's small avatar. The
// avatars are the ones the host registers (AddAvatar, stand-in only), RGBA with the top row first,
// as Steam hands them out. Written from what the mod calls; not Steam's code.
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }
    }

    public static class SteamFriends
    {
        internal static readonly Dictionary<ulong, int> Avatars = new Dictionary<ulong, int>();

        /// <summary>Stand-in only: Steam knows this picture for the id.</summary>
        public static void AddAvatar(ulong id, uint width, uint height, byte[] rgba)
        {
            SteamUtils.Images.Add((width, height, rgba));
            Avatars[id] = SteamUtils.Images.Count;
        }

        /// <summary>The image handle, or 0 while Steam has no picture for the id.</summary>
        public static int GetSmallFriendAvatar(CSteamID id)
        {
            int handle;
            return Avatars.TryGetValue(id.m_SteamID, out handle) ? handle : 0;
        }

        /// <summary>True while the information is still on its way.</summary>
        public static bool RequestUserInformation(CSteamID id, bool requireNameOnly) { return !Avatars.ContainsKey(id.m_SteamID); }
    }

    public static class SteamUtils
    {
        internal static readonly List<(uint W, uint H, byte[] Rgba)> Images = new List<(uint, uint, byte[])>();

        public static bool GetImageSize(int image, out uint width, out uint height)
        {
            bool ok = image > 0 && image <= Images.Count;
            width = ok ? Images[image - 1].W : 0;
            height = ok ? Images[image - 1].H : 0;
            return ok;
        }

        public static bool GetImageRGBA(int image, byte[] dest, int destBufferSize)
        {
            if (image <= 0 || image > Images.Count || destBufferSize < Images[image - 1].Rgba.Length) { return false; }
            Images[image - 1].Rgba.CopyTo(dest, 0);
            return true;
        }
    }
}
