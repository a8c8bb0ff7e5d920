using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.ProjectFiles;
using Compiler.Core;
using CurveHandles;
using Nintendo3DSAndUapTargets;
using SolbeTec.Resources;

namespace GMAssetCompiler.GameMaker
{
    /// <summary>
    /// Represents an animation curve.
    /// </summary>
    public sealed class GMAnimationCurve : GMResource
    {
        #region Constructors
        /// <summary>
        /// Creates a new <see cref="GMAnimationCurve"/> from a project animation curve.
        /// </summary>
        /// <param name="_assets">The <see cref="GMAssets"/> so far compiled.</param>
        /// <param name="_animCurve">The animation curve to load from.</param>
        public GMAnimationCurve(GMAssets _assets, GMAnimCurve _animCurve)
        {
            this.InitFromResource(_assets, _animCurve);
        }

        /// <summary>
        /// Creates a new <see cref="GMAnimationCurve"/> from decoded JSON data.
        /// </summary>
        /// <param name="_a">The <see cref="GMAssets"/> so far compiled.</param>
        /// <param name="_data">The decoded JSON data.</param>
        public GMAnimationCurve(GMAssets _a, Dictionary<string, object> _data)
        {
            this.InitFromDictionary(_a, _data);
        }
        #endregion

        #region Properties
        /// <summary>
        /// The channels of this curve.
        /// </summary>
        public List<GMAnimCurveChannel> channels { get; set; }

        /// <summary>
        /// The graph type of this curve.
        /// </summary>
        public CurveGraphType graphType { get; set; }
        #endregion

        #region Loading
        /// <summary>
        /// Loads a project animation curve.
        /// </summary>
        /// <param name="assets">The <see cref="GMAssets"/> so far compiled.</param>
        /// <param name="curve">The <see cref="GMAnimCurve"/> to load from.</param>
        public void InitFromResource(GMAssets assets, GMAnimCurve curve)
        {
            this.IdRef = curve.id;
            this.Name = curve.name;
            // Project curves always load with the curve graph type; only the JSON path could carry
            // another, and it never reads one, so JSON-loaded curves keep the enum's default.
            this.graphType = CurveGraphType.Curve;
            #region Read Curves
            // Capacity is preset from the source count, since every source channel yields exactly
            // one compiled channel, in the same order.
            this.channels = new List<GMAnimCurveChannel>(curve.channels.Count);
            foreach (var YYOGMCHANNEL in curve.channels)
            {
                GMAnimCurveChannel GMCHANNEL = new GMAnimCurveChannel(assets, YYOGMCHANNEL);
                this.channels.Add(GMCHANNEL);
            }
            #endregion
        }

        /// <summary>
        /// Loads an animation curve from decoded JSON data.
        /// </summary>
        /// <param name="assets">The <see cref="GMAssets"/> so far compiled.</param>
        /// <param name="data">The dictionary of data to load from.</param>
        public void InitFromDictionary(GMAssets assets, Dictionary<string, object> data)
        {
            // Keys are matched by exact name and any unknown key is ignored, so a missing
            // "channels" key leaves channels null and WriteToStream would then throw on Count.
            foreach (KeyValuePair<string, object> KVP in data)
            {
                var value = KVP.Value;
                switch (KVP.Key)
                {
                    case "name":
                        this.Name = Convert.ToString(value);
                        break;
                    case "id":
                        { this.GUID = new Guid(Convert.ToString(value)); }
                        break;
                    case "channels":
                        {
                            this.channels = new List<GMAnimCurveChannel>();
                            // A cast, not a conversion: "channels" must decode to a List<object>,
                            // or this throws InvalidCastException.
                            var channels = ((List<object>)value);
                            foreach (var channel in channels)
                            {
                                // An element that is not a dictionary becomes null through "as",
                                // and the null is passed on to the channel constructor.
                                var dict = (channel as Dictionary<string, object>);
                                var newChannel = new GMAnimCurveChannel(assets, dict);
                                this.channels.Add(newChannel);
                            }
                        }
                        break;
                }
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Writes this object to a stream
        /// </summary>
        public override void WriteToStream(GMAssets _a, Stream _s, IFF _iff)
        {
            // The base record is written first, so the graph type and channel count sit after the
            // shared resource header in the block.
            base.WriteToStream(_a, _s, _iff);

            BinaryIO.WriteInt(_s, (int)this.graphType);                     // Int - Graph Type
            // The count comes before the channels so a reader knows how many channel records
            // follow.
            BinaryIO.WriteInt(_s, channels.Count);                          // Int - Count of channels

            for (int i = 0; i < channels.Count; i++)
            {
                channels[i].WriteToStream(_a, _s, _iff);
            }
        }

        /// <summary>
        /// Writes this object as JSON to a text stream.
        /// </summary>
        public override void ToJSON(GMAssets _a, TextWriter _s)
        {
            _s.WriteLine("pName :\"{0}\",", Name);
            _s.WriteLine("graphType :{0},", (int)graphType);
            _s.WriteLine("channels : [");
            for (int i = 0; i < this.channels.Count; i++)
            {
                // Commas go between elements only, never after the last, so one channel gives "[ {
                // ... } ]".
                if (i > 0)
                    _s.WriteLine(",");
                _s.WriteLine("{");
                channels[i].ToJSON(_a, _s);
                _s.WriteLine("}");
            }
            _s.WriteLine("]");
        }

        #endregion
    }

    /// <summary>
    /// AnimationCurveChannel
    /// </summary>
    public sealed class GMAnimCurveChannel : GMResource
    {
        #region Constructors

        /// <summary>
        /// Creates a new <see cref="GMAnimCurveChannel"/> from a project animation curve channel.
        /// </summary>
        /// <param name="_a">the <see cref="GMAssets"/></param>
        /// <param name="_channel">the animation curve channel</param>
        public GMAnimCurveChannel(GMAssets _a, SolbeTec.Resources.GMAnimCurveChannel _channel)
        {
            InitFromResource(_a, _channel);
        }

        /// <summary>
        /// Loads a project animation curve channel.
        /// </summary>
        /// <param name="assets">The <see cref="GMAssets"/> so far compiled.</param>
        /// <param name="channel">The channel to load from.</param>
        public void InitFromResource(GMAssets assets, SolbeTec.Resources.GMAnimCurveChannel channel)
        {
            this.Name = channel.name;
            // The project's curve type numbers are the compiler's CurveFunction numbers.
            this.function = (CurveFunction)(int)channel.function;
            // Project channels always use 16 smoothing iterations; only JSON input can set another
            // count.
            this.iterations = 16;
            this.points = channel.points.Select(curvePoint => new GMCurvePoint(curvePoint)).ToList();
        }

        /// <summary>
        /// Creates a new <see cref="GMAnimCurveChannel"/> from decoded JSON data.
        /// </summary>
        /// <param name="_a">the <see cref="GMAssets"/></param>
        /// <param name="_data">A JSON dictionary with an animation curve channel in it.</param>
        public GMAnimCurveChannel(GMAssets _a, Dictionary<string, object> _data)
        {
            InitFromDictionary(_a, _data);
        }

        /// <summary>
        /// Loads an animation curve channel from decoded JSON data.
        /// </summary>
        /// <param name="assets">The <see cref="GMAssets"/> so far compiled.</param>
        /// <param name="data">The dictionary of data to load from.</param>
        public void InitFromDictionary(GMAssets assets, Dictionary<string, object> data)
        {
            foreach (KeyValuePair<string, object> KVP in data)
            {
                var value = KVP.Value;
                switch (KVP.Key)
                {
                    case "name":
                        this.Name = Convert.ToString(value);
                        break;
                    case "points":
                        {
                            this.points = new List<GMCurvePoint>();
                            var pointsArr = ((List<object>)value);
                            foreach (var p in pointsArr)
                            {
                                var dict = (p as Dictionary<string, object>);
                                var newPoint = new GMCurvePoint(assets, dict);
                                this.points.Add(newPoint);
                            }

                        }
                        break;
                    case "function":
                        {
                            // The integer is cast straight to the enum without range checking, so
                            // an unknown number is kept as is and written out unchanged.
                            this.function = (CurveFunction)Convert.ToInt32(value);
                        }
                        break;
                    case "iterations":
                        {
                            // Values outside 0 to 65535 make Convert.ToUInt16 throw an
                            // OverflowException.
                            this.iterations = Convert.ToUInt16(value);
                        }
                        break;
                }
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// The points (<see cref="GMCurvePoint"/>s) that define the curve.
        /// </summary>
        public List<GMCurvePoint> points { get; set; }

        /// <summary>
        /// The type of animation
        /// </summary>
        public CurveFunction function { get; set; }

        /// <summary>
        /// The number of smoothing iterations.
        /// </summary>
        public ushort iterations { get; set; }

        #endregion

        #region Functions

        /// <summary>
        /// Writes this channel to a stream.
        /// </summary>
        public override void WriteToStream(GMAssets _a, System.IO.Stream _s, IFF _iff)
        {
            _iff.WriteString(_s, this.Name);
            BinaryIO.WriteInt(_s, (int)this.function);
            // The ushort is widened to a 4-byte int, so the binary field is 32 bits even though
            // the property holds only 16.
            BinaryIO.WriteInt(_s, this.iterations);

            // The point count is written ahead of the points, like the channel count in the curve
            // record.
            BinaryIO.WriteInt(_s, points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                points[i].WriteToStream(_a, _s, _iff);
            }
        }

        /// <summary>
        /// Writes the object to a text stream as JSON.
        /// </summary>
        /// <param name="_a">The <see cref="GMAssets"/>.</param>
        /// <param name="_s">The stream to write to.</param>
        public override void ToJSON(GMAssets _a, TextWriter _s)
        {
            // Unlike the curve, which writes "pName", a channel writes its name under "name".
            _s.WriteLine("name: \"{0}\",", Name);
            _s.WriteLine("function :{0},", (int)function);
            _s.WriteLine("iterations :{0},", iterations);
            _s.WriteLine("points : [");
            for (int i = 0; i < this.points.Count; i++)
            {
                if (i > 0)
                    _s.WriteLine(",");
                _s.WriteLine("{");
                points[i].ToJSON(_a, _s);
                _s.WriteLine("}");

            }
            _s.WriteLine("]");
        }
        #endregion
    }

    /// <summary>
    /// Represents a GM Animation curve point.
    /// </summary>
    public sealed class GMCurvePoint : GMResource
    {
        #region Constructors

        /// <summary>
        /// Creates a new <see cref="GMCurvePoint"/> from a project curve point.
        /// </summary>
        /// <param name="_pt">the curve point</param>
        public GMCurvePoint(CurvePoint _pt)
        {
            this.x = _pt.x;
            this.value = _pt.y;
            this.tx0 = _pt.th0;
            this.ty0 = _pt.tv0;
            this.tx1 = _pt.th1;
            this.ty1 = _pt.tv1;
        }

        /// <summary>
        /// Creates a new <see cref="GMCurvePoint"/> from decoded JSON data.
        /// </summary>
        /// <param name="_a">the <see cref="GMAssets"/></param>
        /// <param name="_data">A JSON dictionary with a Curve Point in it.</param>
        public GMCurvePoint(GMAssets _a, Dictionary<string, object> _data)
        {
            InitFromDictionary(_a, _data);
        }

        /// <summary>
        /// Parses JSON data to create a new GMCurvePoint.
        /// </summary>
        /// <param name="assets">The <see cref="GMAssets"/>.</param>
        /// <param name="data">The dictionary of data.</param>
        public void InitFromDictionary(GMAssets assets, Dictionary<string, object> data)
        {
            foreach (KeyValuePair<string, object> KVP in data)
            {
                var value = KVP.Value;
                switch (KVP.Key)
                {
                    case "x":
                        // Only "x" and "value" are read from JSON; the four tangent fields stay 0
                        // for points loaded this way.
                        this.x = Convert.ToSingle(value);
                        break;
                    case "value":
                        this.value = Convert.ToSingle(value);
                        break;
                    case "control":
                        // Any "control" key stops loading the whole point with an exception
                        // instead of being ignored.
                        throw new Exception("GMCurvePoint controlPoints not yet supported.");
                }
            }
        }

        #endregion

        #region Properties
        /// <summary>
        /// The position of the point along the curve.
        /// </summary>
        public float x { get; set; }

        /// <summary>
        /// The value of the point in the curve.
        /// </summary>
        public float value { get; set; }

        /// <summary>
        /// The horizontal component of the incoming tangent.
        /// </summary>
        public float tx0 { get; set; }

        /// <summary>
        /// The vertical component of the incoming tangent.
        /// </summary>
        public float ty0 { get; set; }

        /// <summary>
        /// The horizontal component of the outgoing tangent.
        /// </summary>
        public float tx1 { get; set; }

        /// <summary>
        /// The vertical component of the outgoing tangent.
        /// </summary>
        public float ty1 { get; set; }

        /// <summary>
        /// The control points sometimes associated with the curve.
        /// </summary>
        public CurveHandle[] controlPoints { get; set; }

        #endregion

        #region Methods
        /// <summary>
        /// Writes an animation point to the stream
        /// </summary>
        public override void WriteToStream(GMAssets _a, System.IO.Stream _s, IFF _iff)
        {
            // Six floats are written in a fixed order, x, value, tx0, ty0, tx1, ty1, 24 bytes per
            // point; a reader depends on this order.
            BinaryIO.WriteFloat(_s, this.x);
            BinaryIO.WriteFloat(_s, this.value);
            BinaryIO.WriteFloat(_s, this.tx0);
            BinaryIO.WriteFloat(_s, this.ty0);
            BinaryIO.WriteFloat(_s, this.tx1);
            BinaryIO.WriteFloat(_s, this.ty1);
        }
        /// <summary>
        /// Writes this object as JSON to a text stream.
        /// </summary>
        public override void ToJSON(GMAssets _a, TextWriter _s)
        {
            _s.WriteLine("\tx :{0},", x);
            _s.WriteLine("\tvalue :{0},", value);
            _s.WriteLine("\ttx0 :{0},", tx0);
            _s.WriteLine("\tty0 :{0},", ty0);
            _s.WriteLine("\ttx1 :{0},", tx1);
            // This last field has no trailing comma, so the caller's closing brace follows valid
            // object text.
            _s.WriteLine("\tty1 :{0}", ty1);
        }
        #endregion
    }
}
