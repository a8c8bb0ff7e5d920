/*
 * Holds one style group: its sub-shapes plus its fill and line styles, loaded either from JSON or
 * from a resource object. Sub-shapes and line styles are built by constructing an object and
 * calling its setter, while fill styles come from static GMS2FillStyleData factory methods. Each
 * list is rebuilt in source order when its key or field is read, and each nested object loads its
 * own children.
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
    public sealed class GMStyleGroup : GMResource
    {
        #region Editable fields

        public List<GMSubShape> SubShapes { get; set; }
        public List<GMS2FillStyleData> FillStyles { get; set; }
        public List<GMS2LineStyleData> LineStyles { get; set; }

        #endregion

        #region Serialization
        /// <summary>
        /// Deserialization from JSON.
        /// </summary>
        public void SetFromJson(GMAssets _a, Dictionary<string, object> _json)
        {            
            // Each key replaces only its own list. A missing key leaves that list null rather than
            // empty, so readers of SubShapes, FillStyles or LineStyles must allow for null after a
            // JSON load.
            foreach (var kvp in _json)
            {
                switch (kvp.Key)
                {                                        
		            case "shapes":
			            {
			                this.SubShapes = new List<GMSubShape>();
			                // The value must be a List<object> of Dictionary<string, object>, or a
			                // cast throws InvalidCastException.
			                foreach(var styleGroup in (List<object>)kvp.Value)
			                {
			                    var o = new GMSubShape();
			                    o.SetFromJson(_a, (Dictionary<string, object>)styleGroup);
			                    this.SubShapes.Add(o);
			                }
			                break;
			            }
		            case "fillStyles":
			            {
			                this.FillStyles = new List<GMS2FillStyleData>();
			                foreach(var styleGroup in (List<object>)kvp.Value)
			                {
			                    // Fill styles are produced by CreateFromJson rather than by new
			                    // followed by SetFromJson, so any choice of what to build lies
			                    // inside that factory.
			                    var o = GMS2FillStyleData.CreateFromJson(_a, (Dictionary<string, object>)styleGroup);
			                    this.FillStyles.Add(o);
			                }
			                break;
			            }
		            case "lineStyles":
			            {
			                this.LineStyles = new List<GMS2LineStyleData>();
			                foreach(var styleGroup in (List<object>)kvp.Value)
			                {
			                    GMS2LineStyleData o = new GMS2LineStyleData();
			                    o.SetFromJson(_a, (Dictionary<string, object>)styleGroup);
			                    this.LineStyles.Add(o);
			                }
			                break;
			            }
                
                    case "id":
                        // The text must parse as a GUID; otherwise FormatException stops the load.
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
                        // Unrecognised keys are written to the console and skipped without
                        // stopping the load.
                        Program.Out.WriteLine("GMStyleGroup - Unable to parse json entry - {0} - text - {1}", kvp.Key, kvp.Value);
                        break;
                }
            }
        }

        public void SetFromResource(GMAssets _a, IdReference _id)
        {
            // The resource must be a SolbeTec.Resources.GMStyleGroup, or the cast gives null and
            // the loop below throws.
            SolbeTec.Resources.GMStyleGroup resource = _id.resource as SolbeTec.Resources.GMStyleGroup;

            this.SubShapes = new List<GMSubShape>();
            // Sub-shapes are resolved through each reference's id, whereas the fill and line style
            // loops below pass the whole reference object on.
            foreach (var shapeIdRef in resource.shapes)
            {
                var o = new GMSubShape();
                o.SetFromResource(_a, shapeIdRef.id);
                this.SubShapes.Add(o);
            }

            this.FillStyles = new List<GMS2FillStyleData>();
            foreach (var styleIdRef in resource.fillStyles)
            {
                // The factory receives the reference itself, not its id.
                var o = GMS2FillStyleData.CreateFromResource(_a, styleIdRef);
                this.FillStyles.Add(o);
            }

            this.LineStyles = new List<GMS2LineStyleData>();
            // The resource field is lineStyleData, while the JSON key is lineStyles; both paths
            // fill the same LineStyles list, in source order.
            foreach (var lineIdRef in resource.lineStyleData)
            {
                GMS2LineStyleData o = new GMS2LineStyleData();
                o.SetFromResource(_a, lineIdRef );
                this.LineStyles.Add(o);
            }
        }

        #endregion
    }
}
