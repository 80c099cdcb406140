// The start: plays the host's part around the mod and prints what is drawn.
using Celeste;
using Celeste.Mod.Entities;
using Celeste.Mod.Selmelix.Nightmare;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

// The game's constructor sets the static instance, settings, sprite batch and pixel texture that
// LoadContent and all drawing read, so it must run before the module loads.
var game = new Celeste.Celeste();
Dialog.Texts["Selmelix_Nightmare_Wake"] = "WAKE UP";
var module = new NightmareModule();
// The name is the text between the first colon and any second colon of the first line of
// everest.yaml, trimmed, so a line such as "Name: X" gives "X"; a line with no colon throws.
module.Metadata.Name = File.ReadLines("everest.yaml").First().Split(':')[1].Trim();
module.Load();
module.LoadContent(true);

Engine.DeltaTime = 1 / 60f;
var level = new Level();
var player = new Player(new Vector2(40, 120));
level.Add(player);
var data = new EntityData { Name = "Selmelix/Nightmare/OverlayText", Values = { ["text"] = "Selmelix_Nightmare_Wake", ["thickness"] = 0.2f, ["delay"] = 0.5f, ["flag"] = "" } };
var trigger = (OverlayTextTrigger)CustomEntityAttribute.Create(typeof(NightmareModule).Assembly, data, Vector2.Zero, new EntityID("a-00", 7));
level.Add(trigger);
var tv = new Entity(new Vector2(160, 90));
tv.Add(new TVScreenNoise(new MTexture(new Texture2D(game.GraphicsDevice, 32, 24)), true, true) { SquishRatio = 2 });
tv.Add(new TVGlobalNoise(true, true) { Scale = 2, AboveEntity = tv });
level.Add(tv);

for (int frame = 0; frame <= 90; frame++) {
    // A banner counts as new when the tracker's first banner after OnEnter is a different entity
    // from the one found before the call.
    if (frame == 0 || frame == 40) {
        var shown = level.Tracker.GetEntity<OverlayTextTrigger.OverlayText>();
        trigger.OnEnter(player);
        Console.WriteLine($"frame {frame}: player enters, flag {trigger.Flag}, new banner: {level.Tracker.GetEntity<OverlayTextTrigger.OverlayText>() != shown}");
    }
    level.Update();
    // Clearing before Render leaves only this frame's draws, printed on frames 10, 30, 50, 70 and
    // 90.
    Draw.SpriteBatch.Draws.Clear();
    level.Render();
    if (frame % 20 == 10)
        Console.WriteLine($"frame {frame}:\n  " + String.Join("\n  ", Draw.SpriteBatch.Draws));
}

level.End();
module.Unload();
Console.WriteLine($"{NightmareModule.Name} unloaded; noise texture disposed: {TeleportTV.NoiseTexture.IsDisposed}");
