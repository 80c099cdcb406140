/*
 * A trigger that, the first time it is entered in a session, shows a black band that rises from
 * the bottom of the HUD with dialog text scaled to fit it. The band holds for a delay, then lowers
 * and removes itself. The trigger's flag records that it has fired. Only one OverlayText stays
 * alive at a time, because entering the trigger replaces any overlay that is already tracked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.Selmelix.Nightmare
{
    [CustomEntity("Selmelix/Nightmare/OverlayText")]
    public class OverlayTextTrigger : Trigger
    {
        public readonly String Text;
        public readonly float  Thickness;
        public readonly float  Delay;
        public readonly String Flag;

        public OverlayTextTrigger(EntityData data, Vector2 offset, EntityID id) : base(data, offset)
        {
            Text      = data.Attr("text", "");
            Thickness = data.Float("thickness", 0);
            Delay     = data.Float("delay", 0);

            Flag = data.Attr("flag", "");
            // With no flag given, a flag built from the level and entity ID lets each placed
            // trigger fire once per session on its own.
            if (String.IsNullOrEmpty(Flag))
                Flag = $"Selmelix_OverlayText_{id.Level}_{id.ID}";
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);

            Session session = SceneAs<Level>().Session;
            // don't trigger if flag is set
            if (session.GetFlag(Flag))
                return;

            // set flag and replace old overlay
            session.SetFlag(Flag);
            // OverlayText is tracked, so an older overlay can be found here and removed before the
            // new one starts its animation.
            Scene.Tracker.GetEntity<OverlayText>()?.RemoveSelf();
            Scene.Add(new OverlayText(Text, Thickness, Delay));
        }

        [Tracked(false)]
        public class OverlayText : Entity
        {
            public readonly String Text;
            public readonly float  Thickness;
            public readonly float  Delay;

            private float heightLerp = 0;

            public OverlayText(String text, float thickness, float delay) : base()
            {
                // The text attribute is a dialog key, resolved once here.
                Text = Dialog.Get(text);
                Thickness = thickness;
                Delay = delay;

                // The HUD tag makes rendering use 1920x1080 screen coordinates, and Global keeps
                // the overlay across room transitions.
                Tag = Tags.HUD | Tags.Global;
                Add(new Coroutine(TextRoutine()));
            }

            public override void Render()
            {
                float padding = Calc.Min(Thickness * 1080 * 0.1f, 50);
                // This is an ease-out curve: heightLerp 0.5 gives 0.75 of the full height.
                float height = 1 - (1 - heightLerp) * (1 - heightLerp);

                float delayedHeight = height * Thickness * 1080;
                float offset = 1080 - delayedHeight;
                Draw.Rect(0, offset, 1920, delayedHeight + 10, Color.Black);

                var dim = ActiveFont.Measure(Text);
                // The text is scaled so its height fills the band minus padding above and below.
                // For example, Thickness 0.2 gives a 216px band, padding min(21.6, 50) = 21.6, and
                // text 172.8px tall.
                float scale = (Thickness * 1080 - 2 * padding) / dim.Y;
                ActiveFont.Draw(Text, new Vector2(padding, offset + 1080 * Thickness / 2),
                    new Vector2(0, 0.5f), Vector2.One * scale, Color.White);
            }

            private System.Collections.IEnumerator TextRoutine()
            {
                // The step comes from the first frame's delta, so each slide takes about 0.35 s at
                // a steady frame rate.
                float maxHeightLerpChange = Engine.DeltaTime / 0.35f;

                heightLerp = 0;
                while (heightLerp < 1)
                {
                    heightLerp = Calc.Approach(heightLerp, 1, maxHeightLerpChange);
                    yield return null;
                }

                // A yielded float makes the coroutine wait that many seconds with the band fully
                // raised.
                yield return Delay;

                heightLerp = 1;
                while (heightLerp > 0)
                {
                    heightLerp = Calc.Approach(heightLerp, 0, maxHeightLerpChange);
                    yield return null;
                }

                RemoveSelf();
            }
        }
    }
}
