/*
 * Builds one 512x512 texture of random opaque greys on the game's graphics device, each pixel's
 * red, green and blue set to one byte from Random.Next(256), so Celeste.Instance must exist before
 * LoadContent; Unload disposes the texture but leaves the property pointing at it.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Celeste.Mod.Selmelix.Nightmare {
    public static class TeleportTV {
        // Random grey pixels: the noise effects sample 512x512 with wrap-around at random offsets.
        public static Texture2D NoiseTexture { get; private set; }

        public static void LoadContent() {
            var random = new Random();
            var pixels = new Color[512 * 512];
            for (int i = 0; i < pixels.Length; i++) {
                byte grey = (byte)random.Next(256);
                pixels[i] = new Color(grey, grey, grey, 255);
            }
            NoiseTexture = new Texture2D(Celeste.Instance.GraphicsDevice, 512, 512);
            NoiseTexture.SetData(pixels);
        }

        public static void Unload() {
            NoiseTexture?.Dispose();
        }
    }
}
