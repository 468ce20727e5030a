using System;
using System.Reflection;
using AGDKit;
using FishNet.Connection;

namespace LanlaVex
{
    internal static partial class VoteServer
    {
        // The Steam transport's address is the SteamID64. Other transports may have no
        // GetAddress, so it is looked up once by reflection and its absence warned about once.
        static ulong SteamIdOf(NetworkConnection conn)
        {
            if (!_steamLooked)
            {
                _steamLooked = true;
                _steamOf = typeof(NetworkConnection).GetMethod("GetAddress", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            }
            if (_steamOf == null)
            {
                if (!_warned) { _warned = true; Kit.Warn("connections have no GetAddress, voters get no Steam avatars"); }
                return 0;
            }
            ulong id;
            return ulong.TryParse(_steamOf.Invoke(conn, null) as string, out id) ? id : 0;
        }
    }
}
