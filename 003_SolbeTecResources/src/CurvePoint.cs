using System.Runtime.Serialization;
using GMSCSerializeLib;

namespace SolbeTec.Resources;

/// <summary>
/// Holds a keyframe position from Point plus in and out tangent offsets. Changes made through the
/// public tangent setters are reported through Changeable; the constructors and InitialiseTangents
/// write the fields directly and report nothing.
/// </summary>
[DataContract]
public class CurvePoint : Point
{
  protected float m_th0;
  protected float m_th1;
  protected float m_tv0;
  protected float m_tv1;

  /// <summary>
  /// Get/Set the horizontal component of the zero'th control point tangent.
  /// </summary>
  [DataMember]
  public float th0
  {
    // Getter goes through Changeable.GetValue, while cptH and cptV read the fields directly.
    get => Changeable.GetValue(m_th0);
    set =>
      Changeable.SetValueAndThrowChangeIn(value, ref m_th0, this, "th0", true);
  }

  /// <summary>
  /// Get/Set the horizontal component of the first control point tangent.
  /// </summary>
  [DataMember]
  public float th1
  {
    get => Changeable.GetValue(m_th1);
    set =>
      Changeable.SetValueAndThrowChangeIn(value, ref m_th1, this, "th1", true);
  }

  /// <summary>
  /// Get/Set the vertical component of the zero'th control point tangent.
  /// </summary>
  [DataMember]
  public float tv0
  {
    get => Changeable.GetValue(m_tv0);
    set =>
      Changeable.SetValueAndThrowChangeIn(value, ref m_tv0, this, "tv0", true);
  }

  /// <summary>
  /// Get/Set the vertical component of the first control point tangent.
  /// </summary>
  [DataMember]
  public float tv1
  {
    get => Changeable.GetValue(m_tv1);
    set =>
      Changeable.SetValueAndThrowChangeIn(value, ref m_tv1, this, "tv1", true);
  }

  /// <summary>
  /// Get the horizontal component of a control point. 
  /// </summary>
  /// <param name="_tangentIndex"> "0" for the zero'th tangent; any other value gives the first. </param>
  /// <returns> "mX" plus the corresponding tangent </returns>
  public float cptH(int _tangentIndex) => mX + (_tangentIndex == 0 ? m_th0 : m_th1);

  /// <summary>
  /// Get the vertical component of a control point. 
  /// </summary>
  /// <param name="_tangentIndex"> "0" for the zero'th tangent; any other value gives the first. </param>
  /// <returns> "mY" plus the corresponding tangent </returns>
  public float cptV(int _tangentIndex) => mY + (_tangentIndex == 0 ? m_tv0 : m_tv1);

  /// <summary>
  /// Initialise the tangents to those values expected by non-spline data.
  /// </summary>
  public void InitialiseTangents()
  {
    // Sets tangents to (+1, 0) and (-1, 0), pointing one unit either way along x with no slope.
    // These are direct field writes, so no change is reported.
    m_th0 = 1.0f;
    m_tv0 = 0.0f;
    m_th1 = -1.0f;
    m_tv1 = 0.0f;
  }


  /// <summary>  Creates a default animation-channel point with zero'd tangents. </summary>
  public CurvePoint()
  { }

  /// <summary>
  /// Create an animation-channel point with the given x, y
  /// </summary>
  public CurvePoint(float _x, float _y) : base(_x, _y)
  {
    // Same defaults as InitialiseTangents, set inline.
    m_th0 = 1.0f;
    m_tv0 = 0.0f;
    m_th1 = -1.0f;
    m_tv1 = 0.0f;
  }

  /// <summary>
  /// Create an animation-channel point with the given x, y, and tangents
  /// </summary>
  public CurvePoint(float _x, float _y, float _th0, float _tv0, float _th1, float _tv1) : base(_x, _y)
  {
    m_th0 = _th0;
    m_tv0 = _tv0;
    m_th1 = _th1;
    m_tv1 = _tv1;
  }

  /// <summary> Creates an identical animation point, but may be altered independently </summary>
  public CurvePoint(CurvePoint _pt) : base(_pt.x, _pt.y)
  {
    // Reads through the public getters, so any value that Changeable.GetValue supplies is what
    // gets copied.
    m_th0 = _pt.th0;
    m_tv0 = _pt.tv0;
    m_th1 = _pt.th1;
    m_tv1 = _pt.tv1;
  }

  /// <summary>
  /// Copies only the tangents of _pt and takes the position from _x and _y.
  /// </summary>
  public CurvePoint(CurvePoint _pt, float _x, float _y) : base(_x, _y)
  {
    m_th0 = _pt.th0;
    m_tv0 = _pt.tv0;
    m_th1 = _pt.th1;
    m_tv1 = _pt.tv1;
  }
};
