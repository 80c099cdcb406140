// Stand-in for the XNA graphics API: nothing is rasterised; the sprite batch records what is drawn.
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.Graphics;

public enum SpriteSortMode { Deferred, Immediate }
public enum SpriteEffects { None }
public enum Blend { One, Zero }
public enum CompareFunction { Always, Equal, Greater }
public enum StencilOperation { Keep, Replace }
public enum SurfaceFormat { Color }
public enum DepthFormat { Depth24Stencil8 }
[Flags] public enum ClearOptions { Target = 1, Stencil = 4 }

public class BlendState {
    /// <summary>
    /// Both presets keep every field at the enum's first value, One; in XNA, AlphaBlend's
    /// destination factors are InverseSourceAlpha and Additive's source factors are SourceAlpha.
    /// </summary>
    public static readonly BlendState AlphaBlend = new(), Additive = new(); // Additive: every factor One
    public Blend AlphaSourceBlend, AlphaDestinationBlend, ColorSourceBlend, ColorDestinationBlend;
}

public class DepthStencilState {
    public static readonly DepthStencilState None = new();
    public bool DepthBufferEnable, StencilEnable;
    public CompareFunction StencilFunction;
    public int ReferenceStencil;
    public StencilOperation StencilPass;
}

public class SamplerState { public static readonly SamplerState PointClamp = new(), PointWrap = new(); }
public class RasterizerState { public static readonly RasterizerState CullNone = new(); }

public class GraphicsResource : IDisposable {
    public bool IsDisposed { get; private set; }
    public void Dispose() => IsDisposed = true;
}

public class Texture2D(GraphicsDevice device, int width, int height) : GraphicsResource {
    public readonly int Width = width, Height = height;
    private readonly Color[] data = new Color[width * height];

    public void SetData(Color[] colors) => colors.CopyTo(data, 0);
    public void GetData(Color[] colors) => data.CopyTo(colors, 0);
    public override String ToString() => $"{GetType().Name} {Width}x{Height}";
}

public class RenderTarget2D(GraphicsDevice device, int width, int height, bool mipMap, SurfaceFormat format, DepthFormat depthFormat)
    : Texture2D(device, width, height);

public record struct RenderTargetBinding(RenderTarget2D RenderTarget) {
    public static implicit operator RenderTargetBinding(RenderTarget2D target) => new(target);
}

public class GraphicsDevice {
    private RenderTargetBinding[] targets = [];

    public RenderTargetBinding[] GetRenderTargets() => targets;
    public void SetRenderTarget(RenderTarget2D target) => targets = [target];
    public void SetRenderTargets(params RenderTargetBinding[] bindings) => targets = bindings;
    /// <summary>
    /// Clear does nothing here, whereas XNA fills the bound targets and stencil buffer.
    /// </summary>
    public void Clear(ClearOptions options, Color color, float depth, int stencil) { }
}

public class Effect : GraphicsResource { }

public class AlphaTestEffect(GraphicsDevice device) : Effect {
    public CompareFunction AlphaFunction;
    public int ReferenceAlpha;
    public Matrix Projection;
}

// One recorded draw, with the target and states in force.
public record DrawCall(Texture2D Texture, Rectangle? Destination, Vector2 Position, Rectangle? Source, Color Color,
    Vector2 Origin, Vector2 Scale, String Text = null, RenderTarget2D Target = null, DepthStencilState Stencil = null, SamplerState Sampler = null) {
    public override String ToString() =>
        $"{Text ?? Texture.ToString()}{(Target != null ? " into " + Target : "")} at {(object)Destination ?? Position} from {Source} {Color} scale {Scale.X}";
}

public class SpriteBatch(GraphicsDevice device) {
    public readonly List<DrawCall> Draws = new();
    private bool begun;
    private DepthStencilState stencil;
    private SamplerState samplerState;

    public void Begin() => Begin(0, null, null, null, null);

    /// <summary>
    /// Only the stencil and sampler states are kept for the recorded draws; blend, rasterizer,
    /// effect and transform are ignored, unlike XNA, which applies them.
    /// </summary>
    public void Begin(SpriteSortMode sortMode, BlendState blend, SamplerState sampler, DepthStencilState depthStencil, RasterizerState rasterizer, Effect effect = null, Matrix transform = default) {
        if (begun)
            throw new InvalidOperationException("Begin called twice");
        (begun, stencil, samplerState) = (true, depthStencil, sampler);
    }

    public void End() => begun = begun ? false : throw new InvalidOperationException("End called before Begin");

    public void Draw(Texture2D texture, Rectangle destination, Rectangle? source, Color color) =>
        Draw(new DrawCall(texture, destination, Vector2.Zero, source, color, Vector2.Zero, Vector2.One));

    public void Draw(Texture2D texture, Vector2 position, Rectangle? source, Color color, float rotation, Vector2 origin,
        float scale, SpriteEffects effects, float depth) =>
        Draw(new DrawCall(texture, null, position, source, color, origin, Vector2.One * scale));

    public void Draw(DrawCall call) => Draws.Add(begun ? call with { Target = device.GetRenderTargets().FirstOrDefault().RenderTarget, Stencil = stencil, Sampler = samplerState }
        : throw new InvalidOperationException("Draw called outside Begin and End"));
}
