// Stand-in for the game: only what the mod and its host call, no window and no maps.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste;

public class Celeste {
    public static Celeste Instance;
    public readonly GraphicsDevice GraphicsDevice = new();

    public Celeste() {
        Instance = this;
        Settings.Instance = new Settings();
        Draw.SpriteBatch = new SpriteBatch(GraphicsDevice);
        var pixel = new Texture2D(GraphicsDevice, 1, 1);
        pixel.SetData([Color.White]);
        Draw.Pixel = new MTexture(pixel);
    }
}

public class Settings { public static Settings Instance; public bool DisableFlashes; }

public static class Tags { public const int HUD = 1, Global = 2; }

/// <summary>
/// Glitch.Apply takes no arguments and does nothing here, whereas the game's version distorts the
/// buffer it is given.
/// </summary>
public class Glitch { public static void Apply() { } }

public static class GameplayRenderer {
    public static void Begin() => Draw.SpriteBatch.Begin();
    public static void End() => Draw.SpriteBatch.End();
}

public static class Dialog {
    public static readonly Dictionary<String, String> Texts = new();
    public static String Get(String key) => Texts.GetValueOrDefault(key, key);
}

// A monospace font: each character 32 wide and 64 high.
public static class ActiveFont {
    public static Vector2 Measure(String text) => new(text.Length * 32, 64);
    public static void Draw(String text, Vector2 position, Vector2 justify, Vector2 scale, Color color) =>
        Monocle.Draw.SpriteBatch.Draw(new DrawCall(null, null, position, null, color, justify, scale, text));
}

public class Session {
    private readonly HashSet<String> flags = new();
    public bool GetFlag(String flag) => flags.Contains(flag);
    public void SetFlag(String flag) => flags.Add(flag);
}

public class Level : Scene {
    // RenderBody as the IL hooks edited it, while any are registered.
    internal static Action<Level> Hooked;

    public readonly Session Session = new();
    public readonly Camera Camera = new();

    public void Render() => (Hooked ?? (level => level.RenderBody()))(this);

    public void RenderBody() { RenderLayer(false); Glitch.Apply(); RenderLayer(true); }

    public void RenderLayer(bool hud) {
        Draw.SpriteBatch.Begin();
        foreach (var entity in Entities.ToArray())
            if (entity.Visible && (entity.Tag & Tags.HUD) != 0 == hud)
                entity.Render();
        Draw.SpriteBatch.End();
    }
}

public class Player(Vector2 position) : Entity(position) {
    /// <summary>
    /// Player draws only an 8x11 white rectangle at its position here, where the game draws its
    /// sprite and hair.
    /// </summary>
    public override void Render() => Draw.Rect(Position.X, Position.Y, 8, 11, Color.White);
}

public record struct EntityID(String Level, int ID);

public class EntityData {
    public String Name;
    public Vector2 Position;
    public Dictionary<String, object> Values = new();

    public String Attr(String key, String defaultValue) => Values.TryGetValue(key, out var value) ? value.ToString() : defaultValue;
    public float Float(String key, float defaultValue) => Values.TryGetValue(key, out var value) ? Convert.ToSingle(value) : defaultValue;
}

public class Trigger(EntityData data, Vector2 offset) : Entity(data.Position + offset) {
    public virtual void OnEnter(Player player) { }
}
