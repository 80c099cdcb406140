/*
 * Runs xUnit tests of the mod against the recording engine: each test gets a fresh game, a module
 * loaded with its content and a level holding a player at (40, 120), and Dispose unloads the
 * module afterwards. Frame advances the level by one update, clears the recorded draws and
 * renders, so every test checks a single frame's textures, rectangles, colours, render targets and
 * stencil states in drawing order. Add places components on a new entity at (100, 60), and
 * AddTrigger builds an overlay text trigger through the custom entity registry, as a map load
 * would.
 */
using Celeste;
using Celeste.Mod.Entities;
using Celeste.Mod.Selmelix.Nightmare;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Xunit;
using OverlayText = Celeste.Mod.Selmelix.Nightmare.OverlayTextTrigger.OverlayText;

// The engine's state is static, as the game's is: one class runs the tests one at a time.
public class NightmareTests : IDisposable {
    private readonly NightmareModule module = new();
    private readonly Level level = new();
    private readonly Player player = new(new Vector2(40, 120));

    public NightmareTests() {
        // A new game also creates new settings, so a DisableFlashes value set by one test does not
        // carry over to the next.
        new Celeste.Celeste();
        Engine.DeltaTime = 1 / 60f;
        module.Load();
        module.LoadContent(true);
        level.Add(player);
    }

    public void Dispose() => module.Unload();

    private List<DrawCall> Frame() {
        level.Update();
        Draw.SpriteBatch.Draws.Clear();
        level.Render();
        // The returned list is the sprite batch's live list, which the next Frame clears, so
        // callers read what they need from it before calling Frame again.
        return Draw.SpriteBatch.Draws;
    }

    private Entity Add(params Component[] components) {
        var entity = new Entity(new Vector2(100, 60));
        components.ToList().ForEach(entity.Add);
        level.Add(entity);
        return entity;
    }

    private OverlayTextTrigger AddTrigger(String flag, int id) {
        var data = new EntityData { Name = "Selmelix/Nightmare/OverlayText", Values = { ["text"] = "Selmelix_Test", ["thickness"] = 0.2f, ["delay"] = 0.5f, ["flag"] = flag } };
        var trigger = (OverlayTextTrigger)CustomEntityAttribute.Create(typeof(NightmareModule).Assembly, data, Vector2.Zero, new EntityID("a-00", id));
        level.Add(trigger);
        return trigger;
    }

    [Fact]
    public void ModuleLoadsNoiseAndHooksLevelRenderUntilUnloaded() {
        var noise = TeleportTV.NoiseTexture;
        var pixels = new Color[512 * 512];
        noise.GetData(pixels);
        // Every pixel is an opaque grey, and at least two greys differ.
        Assert.All(pixels, p => Assert.Equal(new Color(p.R, p.R, p.R, 255), p));
        Assert.True(pixels.Distinct().Count() > 1);
        // A content reload that is not the first load keeps the same texture instance.
        module.LoadContent(false);
        Assert.Same(noise, TeleportTV.NoiseTexture);

        Add(new TVGlobalNoise(true, true));
        Assert.Contains(Frame(), d => d.Texture == noise);
        module.Unload();
        Assert.True(noise.IsDisposed);
        Assert.DoesNotContain(Frame(), d => d.Texture == noise);
    }

    [Fact]
    public void OverlayTextRisesHoldsForItsDelayAndFallsAway() {
        Dialog.Texts["Selmelix_Test"] = "WAKE UP";
        AddTrigger("", 3).OnEnter(player);
        var full = new Rectangle(0, 864, 1920, 226);
        var bars = new List<Rectangle?>();
        // A frame's draws are recorded only while a banner still exists after that frame, so the
        // frame whose update removes it is not counted.
        for (var draws = Frame(); level.Tracker.GetEntity<OverlayText>() != null; draws = Frame()) {
            bars.Add(draws.Single(d => d.Color == Color.Black).Destination);
            var text = draws.Single(d => d.Text != null);
            if (bars[^1] == full)
                Assert.Equal(("WAKE UP", new Vector2(21.6f, 972), new Vector2(0, 0.5f), 2.7f), (text.Text, text.Position, text.Origin, MathF.Round(text.Scale.X, 3)));
        }
        // 0.35 s up, 0.5 s held, 0.35 s down at 60 frames a second, then removed.
        Assert.Equal((20, 32, 74, new Rectangle(0, 1080, 1920, 10)), (bars.IndexOf(full), bars.Count(b => b == full), bars.Count, bars[^1]));
    }

    [Fact]
    public void OverlayTextShowsOncePerFlagAndReplacesTheBannerShowing() {
        var first = AddTrigger("", 3);
        first.OnEnter(player);
        // With an empty flag attribute, entering sets a session flag named from the entity ID's
        // level and number, here a-00 and 3.
        Assert.True(level.Session.GetFlag("Selmelix_OverlayText_a-00_3"));
        var banner = level.Tracker.GetEntity<OverlayText>();
        first.OnEnter(player);
        // Entering again while that flag is set leaves the existing banner in place.
        Assert.Same(banner, level.Tracker.GetEntity<OverlayText>());
        AddTrigger("Selmelix_Other", 4).OnEnter(player);
        // A trigger with another flag still shows its banner, and exactly one banner remains,
        // which is a new entity.
        Assert.NotSame(banner, Assert.Single(level.Entities.OfType<OverlayText>()));
    }

    [Fact]
    public void GlobalNoiseDrawsOverTheCameraThenTheEntityAndPlayerAgain() {
        level.Camera.Position = new Vector2(16, 8);
        Add(new TVGlobalNoise(true, true) { Scale = 2, AboveEntity = new Player(new Vector2(200, 50)), Color = Color.Black });
        var draws = Frame();
        var source = draws[1].Source.Value;
        // With the camera at (16, 8), the noise covers the 320x180 camera rectangle and samples a
        // 160x90 source, the view size divided by Scale 2, with wrap-around.
        Assert.Equal((TeleportTV.NoiseTexture, new Rectangle(16, 8, 320, 180), Color.Black, 160, 90, SamplerState.PointWrap),
            (draws[1].Texture, draws[1].Destination, draws[1].Color, source.Width, source.Height, draws[1].Sampler));
        // Excluding the noise, the draws are the level's player, then the AboveEntity player at
        // (200, 50), which is not in the level but drawn by the component, then the level's player
        // again.
        Assert.Equal([new(40, 120, 8, 11), new(200, 50, 8, 11), new(40, 120, 8, 11)], draws.Where((d, i) => i != 1).Select(d => d.Destination));
    }

    [Fact]
    public void GlobalNoiseSkipsHiddenOrClearAndChangesFortyTimesASecondUnlessFlashesAreOff() {
        var clear = new TVGlobalNoise(true, true) { Color = Color.Transparent };
        Add(new TVGlobalNoise(true, false), clear);
        // A component that is not visible and one with a transparent colour both draw no noise.
        Assert.DoesNotContain(Frame(), d => d.Texture == TeleportTV.NoiseTexture);

        clear.Color = Color.White;
        var sources = Enumerable.Range(0, 120).Select(frame => {
            Settings.Instance.DisableFlashes = frame >= 60;
            return Frame().Single(d => d.Texture == TeleportTV.NoiseTexture).Source;
        }).ToList();
        // Over the first second, with flashes on, the source changes on 40 of 60 frames, counting
        // frame 0 as a change; over the second, with flashes off, one source is used throughout.
        Assert.Equal(40, Enumerable.Range(0, 60).Count(f => f == 0 || sources[f] != sources[f - 1]));
        Assert.Single(sources.Skip(60).Distinct());
    }

    [Fact]
    public void ScreenNoiseDrawsMaskThenNoiseIntoItsTargetAndTheTargetOnItsEntity() {
        var mask = new MTexture(new Texture2D(Celeste.Celeste.Instance.GraphicsDevice, 100, 50));
        Add(new TVScreenNoise(mask, true, true) { SquishRatio = 2, Color = Color.Black });
        var draws = Frame();
        // Draw 0 is the player; then come the mask into the target, the noise into the target, and
        // the target onto the entity.
        var (onMask, noise, onEntity) = (draws[1], draws[2], draws[3]);
        var target = (RenderTarget2D)onEntity.Texture;
        var source = noise.Source.Value;
        Assert.Equal((mask.Texture.Texture_Safe, target, CompareFunction.Always), (onMask.Texture, onMask.Target, onMask.Stencil.StencilFunction));
        Assert.Equal((TeleportTV.NoiseTexture, target, CompareFunction.Equal, new Rectangle(-50, 0, 200, 50), 100, 100),
            (noise.Texture, noise.Target, noise.Stencil.StencilFunction, noise.Destination, source.Width, source.Height));
        Assert.InRange(Math.Min(source.X, source.Y), 206, 718);
        // The target goes to the back buffer (no target) at the entity's position, with its origin
        // at the centre (50, 25) of the 100x50 mask.
        Assert.Equal((null, new Vector2(100, 60), new Vector2(50, 25), Color.Black), (onEntity.Target, onEntity.Position, onEntity.Origin, onEntity.Color));
    }

    [Fact]
    public void ScreenNoiseRedrawsOnlyOnFlickerOrSquishAndIsDisposedWithItsEntity() {
        var screen = new TVScreenNoise(Draw.Pixel, true, true) { PureWhite = true };
        var tv = Add(screen);
        // A 1x1 pixel mask is drawn into a target on the first frame.
        Assert.Contains(Frame(), d => d.Texture == Draw.Pixel.Texture.Texture_Safe && d.Target != null);
        Settings.Instance.DisableFlashes = true;
        // 1.8 flickers a second: the one due next frame, then one 0.56 s later.
        Assert.Equal(2, Enumerable.Range(0, 60).Count(_ => Frame().Any(d => d.Target != null)));
        screen.SquishRatio = 0.5f;
        var draws = Frame();
        // Changing SquishRatio to 0.5 forces a redraw on the next frame, with the 1x1 mask drawn
        // into a 1x2 destination.
        Assert.Contains(draws, d => d.Target != null && d.Destination == new Rectangle(0, 0, 1, 2));
        tv.RemoveSelf();
        // The last draw is the target onto the entity, and removing the entity disposes that
        // target.
        Assert.True(((RenderTarget2D)draws[^1].Texture).IsDisposed);
    }
}
