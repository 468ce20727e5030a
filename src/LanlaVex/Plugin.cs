/*
 * The mod's entry point: OnLoad initializes the kit, then installs networking, host vote logic,
 * HUD and mouse parts, each through Kit.Try under a label; OnUnload uninstalls the parts, then
 * shuts the kit down.
 */
using AGD.ModAPI;
using AGDKit;

namespace LanlaVex
{
    public class Plugin : IModPlugin
    {
        public void OnLoad(IModContext context)
        {
            Kit.Init(context);
            Kit.Try("net", VoteNet.Register);
            Kit.Try("server", VoteServer.Install);
            Kit.Try("hud", VoteHud.Install);
            Kit.Try("mouse", VoteMouse.Install);
            Kit.Log("loaded");
        }

        public void OnUnload()
        {
            VoteServer.Uninstall();
            VoteHud.Uninstall();
            VoteMouse.Uninstall();
            Kit.Shutdown();
        }
    }
}
