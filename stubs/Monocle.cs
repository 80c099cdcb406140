// Stand-in for the game's engine: scenes, entities, components, coroutines and drawing, no window.
using System.Collections;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle;

public class Engine { public static float DeltaTime; }

public class Tracked : Attribute { public Tracked(bool inherited = false) { } }

public class Scene {
    public readonly List<Entity> Entities = new();
    /// <summary>
    /// A new tracker is built on each access and scans every entity by type with no Tracked
    /// attribute needed, whereas Monocle's tracker only finds types marked Tracked.
    /// </summary>
    public Tracker Tracker => new(this);

    /// <summary>
    /// Add and Remove act at once here, and Add never calls the entity's Added; Monocle queues both
    /// until the scene next updates its entity lists.
    /// </summary>
    public void Add(Entity entity) { Entities.Add(entity); entity.Scene = this; }

    public void Remove(Entity entity) {
        if (Entities.Remove(entity))
            entity.Removed(this);
    }

    public void Update() => Entities.Where(e => e.Active).ToList().ForEach(e => e.Update());
    public void End() => Entities.SelectMany(e => e.Components).ToList().ForEach(c => c.SceneEnd(this));
}

public class Tracker(Scene scene) {
    public T GetEntity<T>() where T : Entity => scene.Entities.OfType<T>().FirstOrDefault();
    public List<Component> GetComponents<T>() where T : Component => scene.Entities.SelectMany(e => e.Components).Where(c => c is T).ToList();
}

public class Entity {
    public Vector2 Position;
    public int Tag;
    public bool Active = true, Visible = true;
    public readonly List<Component> Components = new();
    public Scene Scene { get; internal set; }

    public Entity(Vector2 position = default) => Position = position;

    public T SceneAs<T>() where T : Scene => Scene as T;
    public void RemoveSelf() => Scene?.Remove(this);
    public void Add(Component component) { Components.Add(component); component.Added(this); }

    internal void Removed(Scene scene) {
        Components.ToList().ForEach(c => c.EntityRemoved(scene));
        Scene = null;
    }

    public virtual void Update() => Components.Where(c => c.Active).ToList().ForEach(c => c.Update());
    public virtual void Render() => Components.Where(c => c.Visible).ToList().ForEach(c => c.Render());
}

public class Component(bool active, bool visible) {
    public bool Active = active, Visible = visible;
    public Entity Entity { get; private set; }
    public Scene Scene => Entity?.Scene;

    public T SceneAs<T>() where T : Scene => Scene as T;
    public virtual void Added(Entity entity) => Entity = entity;
    public virtual void Removed(Entity entity) => Entity = null;
    public virtual void EntityRemoved(Scene scene) { }
    public virtual void SceneEnd(Scene scene) { }
    public virtual void Update() { }
    public virtual void Render() { }
}

// Runs a routine a step a frame: null waits a frame, a float waits that many seconds.
public class Coroutine(IEnumerator routine) : Component(true, false) {
    private float waitTimer;

    /// <summary>
    /// A routine that yields another IEnumerator is not run as a nested routine here, as Monocle's
    /// Coroutine would do.
    /// </summary>
    public override void Update() {
        if (waitTimer > 0)
            waitTimer -= Engine.DeltaTime;
        else if (!routine.MoveNext())
            Active = false;
        else if (routine.Current is float seconds)
            waitTimer = seconds;
    }
}

public class Camera {
    public Vector2 Position;
    public float Left => Position.X;
    public float Top => Position.Y;
    public float Right => Left + 320;
    public float Bottom => Top + 180;
    public Matrix Matrix => new(System.Numerics.Matrix4x4.CreateTranslation(-Position.X, -Position.Y, 0));
}

public class VirtualTexture { public Texture2D Texture_Safe; }

public class MTexture(Texture2D texture) {
    public readonly VirtualTexture Texture = new() { Texture_Safe = texture };
    public int Width => texture.Width;
    public int Height => texture.Height;

    public void Draw(Vector2 position) => Monocle.Draw.SpriteBatch.Draw(texture, position, null, Color.White, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
}

public static class Draw {
    public static SpriteBatch SpriteBatch;
    public static MTexture Pixel;

    public static void Rect(float x, float y, float width, float height, Color color) =>
        SpriteBatch.Draw(Pixel.Texture.Texture_Safe, new Rectangle((int)x, (int)y, (int)width, (int)height), null, color);
}

public static class Calc {
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static float NextFloat(Random random) => random.NextSingle();
    public static float Approach(float value, float target, float maxMove) => value > target ? Math.Max(value - maxMove, target) : Math.Min(value + maxMove, target);
}
