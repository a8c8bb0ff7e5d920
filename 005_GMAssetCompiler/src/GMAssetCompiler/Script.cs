/*
 * Defines two small data holders: a physics shape vertex, built either from coordinates or from a
 * dictionary with "id", "x" and "y" entries, and a pairing of an integer subtype with a GMEvent.
 */
using System;
using System.Collections.Generic;

namespace GMAssetCompiler
{
  public sealed class GMPhysicsShapeVertex : GMResource
  {
    public float X { get; set; }
    public float Y { get; set; }

    public GMPhysicsShapeVertex()
    {
    }

    public GMPhysicsShapeVertex(Dictionary<string, object> _point)
    {
      this.GUID = new Guid(Convert.ToString(_point["id"]));
      // Invariant culture makes a string such as "1.5" parse the same on every machine locale; a
      // missing key throws KeyNotFoundException.
      this.X = Convert.ToSingle(_point["x"], System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
      this.Y = Convert.ToSingle(_point["y"], System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
    }

    public GMPhysicsShapeVertex(float x, float y)
    {
      X = x;
      Y = y;
    }
  }
  public sealed class SubTypeAndEvent
  {
    public int SubType { get; set; }

    public GMEvent Event { get; set; }

    public SubTypeAndEvent(int _sub, GMEvent _ev)
    {
      this.SubType = _sub;
      this.Event = _ev;
    }
  }
}
