// Stand-in for the studio host's editing gadgets that the Gallanex plug-in's animation-curve and
// audio-emitter editor windows are built from (the host program and its layouts are not in the
// tree). Headless: the user's edits are method calls. The curve gadget does the real work on the
// GMAnimCurve (003) bound to its window: a point added to a channel goes into that channel's
// points, in order of position, as one undoable action.
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets
{
    /// <summary>The curve area of the animation-curve editor: the bound curve's channels and points.</summary>
    public class AnimCurveGadget : GUIBase
    {
        public GMAnimCurve Curve => Model as GMAnimCurve;

        /// <summary>
        /// The user clicks the channel's line at (x, y): a point is put there (x kept within the
        /// curve's 0..1 range); a point already at that x takes the new y.
        /// </summary>
        public CurvePoint AddPoint(int _channel, float _x, float _y)
        {
            GMAnimCurveChannel channel = Curve?.GetChannel(_channel);
            if (channel == null)
                return null;
            float x = Math.Max(0f, Math.Min(1f, _x));
            CurvePoint point = null;
            UndoManager.DoUndoableAction("Add curve point", Curve, () =>
            {
                ResourceList<CurvePoint> points = channel.points ?? new ResourceList<CurvePoint>();
                CurvePoint existing = points.FirstOrDefault(p => p.x == x);
                if (existing != null)
                    points.Remove(existing);
                point = new CurvePoint(x, _y);
                int index = 0;
                while (index < points.Count && points[index].x < x)
                    ++index;
                points.Insert(index, point);
                channel.points = points;
            });
            return point;
        }
    }
}
