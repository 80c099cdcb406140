/*
 * Two components draw flickering noise from the texture held by TeleportTV. TVGlobalNoise relies
 * on an IL hook in Level.Render that, just before Glitch.Apply, calls RenderNoise on every tracked
 * instance. RenderNoise tiles a random window of the texture over the camera view, then redraws a
 * chosen entity and the player on top. TVScreenNoise renders into its own target: it writes its
 * mask into the stencil buffer, then draws offset, optionally squished noise only where the
 * stencil is set. It re-renders only after the offset or squish changes. Both pick a new random
 * offset at a fixed rate in Update.
 */
using Microsoft.Xna.Framework;
using MonoMod.Cil;
using Monocle;
using System;
using Mono.Cecil.Cil;
using MonoMod.Utils;
using Microsoft.Xna.Framework.Graphics;

namespace Celeste.Mod.Selmelix.Nightmare {
    [Tracked(false)]
    public class TVGlobalNoise : Component
    {
        public const float FlickerRate = 40f;

        public static void Load()
        {
            // Must run before any TVGlobalNoise can draw, since only this hook calls RenderNoise.
            IL.Celeste.Level.Render += LevelRenderModifier;
        }
        public static void Unload()
        {
            IL.Celeste.Level.Render -= LevelRenderModifier;
        }

        public static readonly System.Random FlickerRNG = new System.Random();

        private static void LevelRenderModifier(ILContext ctx)
        {
            ILCursor cursor = new ILCursor(ctx);
            cursor.GotoNext(MoveType.Before,
                i => i.MatchCallOrCallvirt<Glitch>(nameof(Glitch.Apply)));
            // Pushes the Level being rendered as the delegate's argument.
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Action<Level>>(lvl =>
                lvl.Tracker.GetComponents<TVGlobalNoise>().ForEach(c => ((TVGlobalNoise)c).RenderNoise()));
        }

        public Color   Color = Color.White;
        public Entity  AboveEntity = null;
        public float   Scale = 1;

        private float      flickerTimer;
        private Vector2    noiseOffset;

        public TVGlobalNoise(bool active, bool visible) : base(active, visible) { }

        public override void Update()
        {
            flickerTimer -= Engine.DeltaTime;
            if (flickerTimer <= 0) {
                if (!Settings.Instance.DisableFlashes)
                    noiseOffset = new Vector2(Calc.NextFloat(FlickerRNG), Calc.NextFloat(FlickerRNG)) * 512;
                // Adding to the timer rather than resetting it keeps the average rate at 40 per
                // second when a frame overshoots. With flashes disabled, the timer still runs but
                // the offset stays fixed.
                flickerTimer += 1 / FlickerRate;
            }
        }

        public virtual void RenderNoise()
        {
            var level = SceneAs<Level>();
            // A fully transparent Color skips the whole pass, including the redraw of the entity
            // and player.
            if (Visible && Color.A > 0)
            {
                // Wraps a window past the texture's edge, which the gameplay batch would clamp.
                Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointWrap,
                    DepthStencilState.None, RasterizerState.CullNone, null, level.Camera.Matrix);
                // The source window is 320/Scale by 180/Scale texels stretched over the camera
                // view. For example, Scale 2 samples 160x90, so each noise grain appears twice as
                // large.
                Draw.SpriteBatch.Draw(TeleportTV.NoiseTexture, new Rectangle((int)level.Camera.Left, (int)level.Camera.Top,
                        (int)(level.Camera.Right - level.Camera.Left), (int)(level.Camera.Bottom - level.Camera.Top)),
                    new Rectangle((int)noiseOffset.X, (int)noiseOffset.Y, (int)(320 / Scale), (int)(180 / Scale)), Color);
                // These are drawn after the noise so they stay visible above it.
                AboveEntity?.Render();
                Scene.Tracker.GetEntity<Player>()?.Render();
                GameplayRenderer.End();
            }
        }
    }


    public class TVScreenNoise : Component {
        public const float FlickerRate = 40f;
        /// <summary>
        /// With DisableFlashes set, the noise offset changes 1.8 times per second instead of 40.
        /// </summary>
        public const float SensitiveFlickerRate = 1.8f;
        public const float MaxSquishRatio = 8f;

        public static readonly System.Random FlickerRNG = new System.Random();
        /// <summary>
        /// Leaves colour unchanged, so drawing the mask affects only the stencil.
        /// </summary>
        private static readonly BlendState NoOpBlendState = new BlendState { AlphaSourceBlend = Blend.Zero, AlphaDestinationBlend = Blend.One, ColorSourceBlend = Blend.Zero, ColorDestinationBlend = Blend.One };
        /// <summary>
        /// Writes 1 into the stencil wherever a mask pixel survives the alpha test.
        /// </summary>
        private static readonly DepthStencilState StencilWriteState = new DepthStencilState { DepthBufferEnable = false, StencilEnable = true, StencilFunction = CompareFunction.Always, ReferenceStencil = 1, StencilPass = StencilOperation.Replace };
        /// <summary>
        /// Lets drawing pass only where the stencil equals 1, that is, inside the mask.
        /// </summary>
        private static readonly DepthStencilState StencilCompareState = new DepthStencilState { DepthBufferEnable = false, StencilEnable = true, StencilFunction = CompareFunction.Equal, ReferenceStencil = 1, StencilPass = StencilOperation.Keep };

        public readonly MTexture ScreenMask;

        private RenderTarget2D noiseRTarget;
        /// <summary>
        /// Discards mask pixels with zero alpha, so transparent parts of the mask leave the stencil
        /// at 0.
        /// </summary>
        private AlphaTestEffect alphaTestEffect;
        /// <summary>
        /// Starts true so the first Render fills the target.
        /// </summary>
        private bool isDirty = true;
        private float flickerTimer = 0;
        private Vector2 noiseOffset;
        private float curSquishRatio = 1;
        
        public bool  PureWhite   = false;
        public float SquishRatio = 1;
        public Color Color       = Color.White;

        public TVScreenNoise(MTexture screenMask, bool active, bool visible) : base(active, visible) {
            ScreenMask = screenMask;
        }

        public override void Added(Entity entity) {
            base.Added(entity);
            // The target matches the mask's size and needs a stencil format for the clipping pass.
            noiseRTarget = new RenderTarget2D(Celeste.Instance.GraphicsDevice, ScreenMask.Width, ScreenMask.Height,
                false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            alphaTestEffect = new AlphaTestEffect(Celeste.Instance.GraphicsDevice) {
                AlphaFunction = CompareFunction.Greater,
                ReferenceAlpha = 0,
                Projection = Matrix.CreateOrthographicOffCenter(
                    0, noiseRTarget.Width, noiseRTarget.Height, 0, 0, 1)
            };
        }

        /// <summary>
        /// Each of the three removal paths disposes the target and effect. Added creates them again
        /// if the component is re-added.
        /// </summary>
        public override void Removed(Entity entity) {
            base.Removed(entity);
            noiseRTarget?.Dispose();
            alphaTestEffect?.Dispose();
        }

        public override void EntityRemoved(Scene scene) {
            base.EntityRemoved(scene);
            noiseRTarget?.Dispose();
            alphaTestEffect?.Dispose();
        }

        public override void SceneEnd(Scene scene) {
            base.SceneEnd(scene);
            noiseRTarget?.Dispose();
            alphaTestEffect?.Dispose();
        }

        public override void Update() {
            flickerTimer -= Engine.DeltaTime;
            if (flickerTimer <= 0) {
                noiseOffset = new Vector2(Calc.NextFloat(FlickerRNG), Calc.NextFloat(FlickerRNG)) * 512;
                flickerTimer += 1 / (Settings.Instance.DisableFlashes ? SensitiveFlickerRate : FlickerRate);
                isDirty = true;
            }
        }

        public override void Render() {
            // A new offset or a changed SquishRatio is the only reason to redraw. Otherwise the
            // cached target is reused.
            if (isDirty || SquishRatio != curSquishRatio) {
                isDirty = false;
                curSquishRatio = SquishRatio;
                // The gameplay batch is ended before switching targets. The previous targets are
                // restored before the batch reopens, so later gameplay drawing is unaffected.
                GameplayRenderer.End();
                var lastRTargets = Celeste.Instance.GraphicsDevice.GetRenderTargets();
                Celeste.Instance.GraphicsDevice.SetRenderTarget(noiseRTarget);
                RenderNoise();
                Celeste.Instance.GraphicsDevice.SetRenderTargets(lastRTargets);
                GameplayRenderer.Begin();
            }

            // Drawn centred on the entity's position and tinted by Color.
            Draw.SpriteBatch.Draw(noiseRTarget, Entity.Position, null, Color, 0,
                new Vector2(noiseRTarget.Width, noiseRTarget.Height) / 2, 1, SpriteEffects.None, 0);
        }

        private void RenderNoise() {
            // Clears colour to transparent and the stencil to 0, so only this frame's mask counts.
            Celeste.Instance.GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.Stencil, Color.Transparent, 0, 0);

            // draw mask shape
            Draw.SpriteBatch.Begin(SpriteSortMode.Immediate, NoOpBlendState, SamplerState.PointClamp,
                StencilWriteState, RasterizerState.CullNone, alphaTestEffect);
            ScreenMask.Draw(Vector2.Zero);
            Draw.SpriteBatch.End();

            // With SquishRatio 2, small = 1 and large = 2. The draw size is (2W, H) and the sample
            // size is (W, 2H), so the noise is stretched twice horizontally and halved vertically.
            // Ratio 1 gives an unscaled (W, H).
            var squishRatioSmall = Calc.Clamp(SquishRatio, 1/MaxSquishRatio, 1);
            var squishRatioLarge = Calc.Clamp(SquishRatio, 1, MaxSquishRatio);

            var noiseTexSize = new Vector2(noiseRTarget.Width / squishRatioSmall * SquishRatio,
                noiseRTarget.Height * squishRatioLarge / SquishRatio);
            var noiseSampleSize = noiseTexSize / new Vector2(SquishRatio, 1 / SquishRatio);
            // Centres the sample window on the point (256, 256) before the random offset is added.
            // PointWrap wraps any part that falls past the texture's edge.
            var noiseSampleOffset = Vector2.One * 512f / 2 - noiseSampleSize / 2;

            // apply randomized noise texture, stencil buffer will keep it clipped to masked shape
            Draw.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Additive, SamplerState.PointWrap,
                StencilCompareState, RasterizerState.CullNone);
            // PureWhite swaps the noise for the solid pixel texture, filling the masked shape
            // evenly. Additive blending onto the cleared target yields just the drawn texture.
            Draw.SpriteBatch.Draw(PureWhite ? Draw.Pixel.Texture.Texture_Safe : TeleportTV.NoiseTexture,
                new Rectangle((int)((noiseRTarget.Width - noiseTexSize.X) / 2), (int)((noiseRTarget.Height - noiseTexSize.Y) / 2),
                    (int)noiseTexSize.X, (int)noiseTexSize.Y),
                new Rectangle((int)(noiseSampleOffset.X + noiseOffset.X), (int)(noiseSampleOffset.Y + noiseOffset.Y),
                    (int)noiseSampleSize.X, (int)noiseSampleSize.Y),
                Color.White);
            Draw.SpriteBatch.End();
        }
    }
}
