/*
 * Holds one sub-shape: a list of integer points plus three integer style numbers, loaded from JSON
 * or copied from a resource. Points from JSON are parsed by ipoint itself. Points from a resource
 * are converted here by casting each coordinate to int.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;
using SolbeTec.Resources;
using SolbeTec.Serialization;
using SolbeTec.IO;
using GMAssetCompiler.GameMaker.Vector;
using PropertyBinding;

namespace GMAssetCompiler.GameMaker
{
    public sealed class GMSubShape : GMResource
    {
        #region Editable fields

        public List<ipoint> Points { get; set; }
        public int FillStyle0 { get; set; }
        public int FillStyle1 { get; set; }
        public int LineStyle { get; set; }

        #endregion

        #region Serialization

        /// <summary>
        /// Deserialization from JSON.
        /// </summary>
        public void SetFromJson(GMAssets _a, Dictionary<string, object> _json)
        {            
            // Absent keys leave their properties untouched, so Points stays null and the three
            // style numbers stay 0 unless earlier set.
            foreach (var kvp in _json)
            {
                switch (kvp.Key)
                {    
		            case "points":
			            {
			                this.Points = new List<ipoint>();
			                // The value must be a List<object> of Dictionary<string, object>, or a
			                // cast throws InvalidCastException.
			                foreach(var subshape in (List<object>)kvp.Value)
			                {
			                    var o = new ipoint();
			                    o.SetFromJson((Dictionary<string, object>)subshape);
			                    this.Points.Add(o);
			                }
			                break;
			            }
	                case "fillStyle0":
			            {
			                // Convert.ToInt32 rounds a fractional number to the nearest integer,
			                // halves to even, so 2.5 becomes 2 and 3.5 becomes 4; a string value
			                // is parsed with the current culture.
			                this.FillStyle0 = Convert.ToInt32(kvp.Value);
			                break;
			            }
		            case "fillStyle1":
			            {
			                this.FillStyle1 = Convert.ToInt32(kvp.Value);
			                break;
			            }
		            case "lineStyle":
			            {
			                this.LineStyle = Convert.ToInt32(kvp.Value);
			                break;
			            }
                    
                    case "id":
                        // Non-GUID text throws FormatException and ends the load.
                        this.GUID = new Guid(Convert.ToString(kvp.Value));
                        break;
            
                    // These fields are ignored without a warning in the console
                    case "resourcePath":
                    case "resourceType":
                    case "compositeImage":
                    case "images":
                    case "ResourceTreePath":
                    case "ResourceTreeIndex":
                    case "modelName":
                    case "SpriteId":
                    case "mvc":
                        break;
                              
                    default:
                        // Unknown keys are reported and skipped; parsing continues with the next
                        // key.
                        Program.Out.WriteLine("GMSubShape - Unable to parse json entry - {0} - text - {1}", kvp.Key, kvp.Value);
                        break;
                }
            }
        }

        public void SetFromResource(GMAssets _a, IdReference _id)
        {
            // The resource must be a SolbeTec.Resources.GMSubShape, or the cast gives null and
            // reading linePoints throws.
            SolbeTec.Resources.GMSubShape resource = _id.resource as SolbeTec.Resources.GMSubShape;

            this.Points = new List<ipoint>();
            foreach (var point in resource.linePoints)
            {
                ipoint o = new ipoint();
                // When the coordinate is fractional, the cast truncates toward zero, so 3.7
                // becomes 3 and -3.7 becomes -3. That differs from the rounding Convert.ToInt32
                // applies to the style numbers in SetFromJson.
                o.x = (int)point.x;
                o.y = (int)point.y;
                this.Points.Add(o);
            }

            // The style numbers are copied as they are, with no range check.
            this.FillStyle0 = resource.fillStyle0;
            this.FillStyle1 = resource.fillStyle1;
            this.LineStyle = resource.lineStyle;
        }

        #endregion
    }
}
