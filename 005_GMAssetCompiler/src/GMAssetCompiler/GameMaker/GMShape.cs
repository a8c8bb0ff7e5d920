/*
 * Holds a shape's bounds (MinX to MaxY) and its style groups, filled either from a parsed JSON
 * dictionary or from a loaded resource object. Both paths build a new StyleGroups list and pass
 * each entry to GMStyleGroup, which builds its own sub-shapes and styles in turn. One call
 * therefore fills the whole tree beneath the shape.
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
    public sealed class GMShape : GMResource
    {
        #region Editable fields

        public List<GMStyleGroup> StyleGroups { get; set; }
        public float MinX { get; set; }
        public float MaxX { get; set; }
        public float MinY { get; set; }
        public float MaxY { get; set; }

        #endregion

        #region Serialization

        /// <summary>
        /// Deserialization from JSON.
        /// </summary>
        public void SetFromJson(GMAssets _a, Dictionary<string, object> _json)
        {            
            // Keys are handled one at a time. A key that is absent leaves its property untouched,
            // so StyleGroups stays null when the JSON has no "styleGroups" entry.
            foreach (var kvp in _json)
            {
                switch (kvp.Key)
                {                                        
		            case "styleGroups":
			            {
			                this.StyleGroups = new List<GMStyleGroup>();
			                // The value must be a List<object> whose elements are
			                // Dictionary<string, object>; any other JSON structure makes a cast
			                // throw InvalidCastException.
			                foreach(var styleGroup in (List<object>)kvp.Value)
			                {
			                    var o = new GMStyleGroup();
			                    o.SetFromJson(_a, (Dictionary<string, object>)styleGroup);
			                    this.StyleGroups.Add(o);
			                }
			                break;
			            }
	                case "minX":
			            {
			                // The invariant number format makes a string such as "1.5" parse the
			                // same under any machine locale; values that are already numeric
			                // convert directly.
			                this.MinX = Convert.ToSingle(kvp.Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			                break;
			            }
		            case "minY":
			            {
			                this.MinY = Convert.ToSingle(kvp.Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			                break;
			            }
		            case "maxX":
			            {
			                this.MaxX = Convert.ToSingle(kvp.Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			                break;
			            }
		            case "maxY":
			            {
			                this.MaxY = Convert.ToSingle(kvp.Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			                break;
			            }
                    
                    case "id":
                        // Expects a GUID string; new Guid throws FormatException on any other
                        // text, and that aborts the rest of the load.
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
                        // Unknown keys are only reported, and the loop carries on with the next
                        // key.
                        Program.Out.WriteLine("GMShape - Unable to parse json entry - {0} - text - {1}", kvp.Key, kvp.Value);
                        break;
                }
            }
        }


        public void SetFromResource(GMAssets _a, IdReference _id)
        {
            // The resource must be a SolbeTec.Resources.GMShape. With any other type the cast
            // gives null and the next line throws.
            SolbeTec.Resources.GMShape resource = _id.resource as SolbeTec.Resources.GMShape;

            this.MinX = resource.minX;
            this.MinY = resource.minY;
            this.MaxX = resource.maxX;
            this.MaxY = resource.maxY;

            // Keeps the resource's order of style groups; each entry's id is resolved by
            // GMStyleGroup.SetFromResource.
            this.StyleGroups = new List<GMStyleGroup>();
            foreach (var styleGroupIdRef in resource.styleGroups)
            {
                var o = new GMStyleGroup();
                o.SetFromResource(_a, styleGroupIdRef.id);
                this.StyleGroups.Add(o);
            }
        }


        #endregion
    }
}
