// The kit's short example: tints a PNG under a mod's assets folder with Art and saves it.
// Usage: Kit INSTALL-FOLDER PNG-UNDER-ITS-ASSETS RRGGBB OUTPUT.png
using System;
using System.Globalization;
using AGDKit;
using UnityEngine;

namespace KitExample
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // A bad colour is a usage mistake too: nothing is written.
            int rgb = 0;
            if (args.Length != 4 || !int.TryParse(args[2], NumberStyles.HexNumber, null, out rgb))
            {
                Console.WriteLine("usage: Kit INSTALL-FOLDER PNG-UNDER-ITS-ASSETS RRGGBB OUTPUT.png");
                return 2;
            }
            Kit.Init(new AGD.Modding.ModContext("KitExample", args[0]));
            Sprite card = Art.Sprite(args[1]);
            if (card == null) { return 1; }
            Color tint = new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
            Sprite tinted = Art.Recolor(card, tint, card.name + "-" + args[2]);
            Art.SavePng(tinted.texture, args[3]);
            Kit.Log("wrote " + args[3] + " (" + tinted.texture.width + "x" + tinted.texture.height + ")");
            return 0;
        }
    }
}
