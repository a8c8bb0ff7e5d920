/*
 * Loads a game object resource from a legacy XML file, a JSON dictionary, a studio resource
 * reached through an IdReference, or a binary stream, and holds its sprite, mask, parent, physics
 * settings, property declarations and events. Events are kept per event type as lists of
 * subtype/event pairs. Collision targets that cannot be resolved while one object loads are queued
 * in static fixup lists, and ProcessFixups resolves them, together with the Parent indices, once
 * every object is known. The JSON and resource loaders also read each event's code from an
 * external .gml or .js file named from the event type and subtype, and leave events with no such
 * file out of Events. After fixups, VerifyObjectVariables scans property values for unknown
 * identifiers, and GeneratePreCreateEvent turns properties and overrides into GML assignments
 * appended as an extra event.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Collections;
using SolbeTec.Resources;
using Nintendo3DSAndUapTargets;
using System.Globalization;

namespace GMAssetCompiler
{
    /// <summary>
    /// References to sprites and other objects are held as indices into the GMAssets lists, and the
    /// code here treats a negative index as having no usable target.
    /// </summary>
    public sealed class GMObject : GMResource
    {
        /// <summary>
        /// ProcessFixups checks this first; Guid.Empty means the parent is looked up through
        /// ParentId or ParentName instead.
        /// </summary>
        public System.Guid ParentGUID {
            get { return m_parentGuid; }
            set { m_parentGuid = value; }
        }
		/// <summary>
		/// ProcessFixups uses this only when ParentGUID is empty; SetFromResource fills it from the
		/// studio resource's parent.
		/// </summary>
		public IdReference ParentId {
            get { return m_parentId; }
            set { m_parentId = value; }
        }
        /// <summary>
        /// Index into GMAssets.Sprites; the physics vertex offsets and the not-exported check run
        /// only when it is zero or more.
        /// </summary>
        public int SpriteIndex {
            get { return m_spriteIndex; }
            private set { m_spriteIndex = value; }
        }
        public bool Solid {
            get { return m_solid; }
            private set { m_solid = value; }
        }
        public bool Visible {
            get { return m_visible; }
            private set { m_visible = value; }
        }
        public int Depth {
            get { return m_depth; }
            private set { m_depth = value; }
        }
        public bool Persistent {
            get { return m_persistent; }
            private set { m_persistent = value; }
        }
        /// <summary>
        /// Index into GMAssets.Objects that ProcessFixups fills in. It is -100 when the referenced
        /// parent was not found, and a name lookup can also give -1 for self or -2 for other. Every
        /// walk up the parent chain stops at the first negative value.
        /// </summary>
        public int Parent {
            get { return m_parent; }
            private set { m_parent = value; }
        }
        /// <summary>
        /// Index into GMAssets.Sprites for the collision mask; the not-exported check runs only
        /// when it is zero or more.
        /// </summary>
        public int Mask {
            get { return m_mask; }
            private set { m_mask = value; }
        }
        /// <summary>
        /// Holds every event read from JSON or the studio resource, including events left out of
        /// Events because no code file was found.
        /// </summary>
        public IList<GMEvent> EventList {
            get { return m_eventList; }
            private set { m_eventList = value; }
        }
        /// <summary>
        /// The outer index is the event type, and each inner list holds that type's events with
        /// their subtype (event number or collision target index). XML loading makes 13 slots, JSON
        /// and resource loading make 15, and the binary reader makes one more than the count stored
        /// in the stream.
        /// </summary>
        public IList<IList<SubTypeAndEvent>> Events {
            get { return m_events; }
            private set { m_events = value; }
        }
        public bool PhysicsObject {
            get { return m_physicsObject; }
            private set { m_physicsObject = value; }
        }
        public bool PhysicsObjectSensor {
            get { return m_physicsObjectSensor; }
            private set { m_physicsObjectSensor = value; }
        }
        public int PhysicsObjectShape {
            get { return m_physicsObjectShape; }
            private set { m_physicsObjectShape = value; }
        }
        public float PhysicsObjectDensity {
            get { return m_physicsObjectDensity; }
            private set { m_physicsObjectDensity = value; }
        }
        public float PhysicsObjectRestitution {
            get { return m_physicsObjectRestitution; }
            private set { m_physicsObjectRestitution = value; }
        }
        public int PhysicsObjectGroup {
            get { return m_physicsObjectGroup; }
            private set { m_physicsObjectGroup = value; }
        }
        public float PhysicsObjectLinearDamping {
            get { return m_physicsObjectLinearDamping; }
            private set { m_physicsObjectLinearDamping = value; }
        }
        public float PhysicsObjectAngularDamping {
            get { return m_physicsObjectAngularDamping; }
            private set { m_physicsObjectAngularDamping = value; }
        }
        public float PhysicsObjectFriction {
            get { return m_physicsObjectFriction; }
            private set { m_physicsObjectFriction = value; }
        }
        public bool PhysicsObjectAwake {
            get { return m_physicsObjectAwake; }
            private set { m_physicsObjectAwake = value; }
        }
        public bool PhysicsObjectKinematic {
            get { return m_physicsObjectKinematic; }
            private set { m_physicsObjectKinematic = value; }
        }
        /// <summary>
        /// Shape points, shifted relative to the sprite origin during loading; every constructor
        /// creates the list before any points are added.
        /// </summary>
        public List<GMPhysicsShapeVertex> PhysicsShapeVertices {
            get { return m_physicsShapeVertices; }
            private set { m_physicsShapeVertices = value; }
        }
        /// <summary>
        /// ProcessFixups uses this only when neither ParentGUID nor ParentId is set, and resolves
        /// it through GMX_FindObject.
        /// </summary>
        public string ParentName {
            get { return m_parentName; }
            set { m_parentName = value; }
        }
        public string SourceFileName {
            get { return m_sourceFileName; }
            private set { m_sourceFileName = value; }
        }
        /// <summary>
        /// Declared properties of this object; it stays null for XML and binary objects and for
        /// JSON that has no properties list.
        /// </summary>
        public List<GMObjectProperty> Properties {
            get { return m_properties; }
            private set { m_properties = value; }
        }
        /// <summary>
        /// Values this object assigns to properties declared by an ancestor;
        /// GMOverriddenProperty.GetProperty finds the declaring property.
        /// </summary>
        public List<GMOverriddenProperty> PropertyOverrides
        {
            get { return m_propertyOverrides; }
            private set { m_propertyOverrides = value; }
        }

		/// <summary>
		/// Event type names indexed by event type number, filled by the static constructor and used
		/// to build external code file names.
		/// </summary>
		private static string[] event2Name;
        private System.Guid m_parentGuid;
        private IdReference m_parentId;
        private int m_spriteIndex;
        private bool m_solid;
        private bool m_visible;
        private int m_depth;
        private bool m_persistent;
        private int m_parent;
        private int m_mask;
        private IList<GMEvent> m_eventList;
        private IList<IList<SubTypeAndEvent>> m_events;
        private bool m_physicsObject;
        private bool m_physicsObjectSensor;
        private int m_physicsObjectShape;
        private float m_physicsObjectDensity;
        private float m_physicsObjectRestitution;
        private int m_physicsObjectGroup;
		private float m_physicsObjectLinearDamping;
		private float m_physicsObjectAngularDamping;
		private float m_physicsObjectFriction;
        private bool m_physicsObjectAwake;
        private bool m_physicsObjectKinematic;
        private List<GMPhysicsShapeVertex> m_physicsShapeVertices;
        private string m_parentName;
        private string m_sourceFileName;
        private List<GMObjectProperty> m_properties;
        private List<GMOverriddenProperty> m_propertyOverrides;
        /// <summary>
        /// Folder segment placed between the replaced source path and the object name when event
        /// code files are looked up.
        /// </summary>
        public string ResourceTreePath = "objects";

        /// <summary>
        /// Must run after every object has been loaded, because collision subtypes and parents are
        /// resolved by searching the complete object lists. Each queued fixup overwrites the
        /// SubType of the SubTypeAndEvent it was stored with. A failed lookup prints an error and
        /// sets exit code 1 but leaves the subtype unchanged. The last pass sets Parent for every
        /// object.
        /// </summary>
        public static void ProcessFixups(GMAssets _a)
        {
            foreach (var item in ms_fixups)
            {
                // Name-based fixups come from XML events whose ename matched no object at the time
                // the event was read.
                int num = GMAssets.FindIndexByName<GMObject>(item.Key, _a.Objects);
				if (num >= 0)
					item.Value.SubType = num;
				else
                {
					Program.Out.WriteLine("Error : Unable to find object {0} referenced in event", item.Key);
					Program.ExitCode = 1;
				}
			}
            ms_fixups.Clear();
			foreach (var item2 in ms_eventfixups)
			{
				// GUID fixups come from JSON events with a collision object id. The error names
				// the object that owns the event, found through the event's ObjectId, and the name
				// stays empty if that owner is also unknown.
				int num2 = GMAssets.FindIndexByGuid<GMObject>(item2.Key, _a.ObjectsById);
				if (num2 >= 0)
					item2.Value.SubType = num2;
				else
                {
					string text = string.Empty;
					int num3 = GMAssets.FindIndexByGuid<GMObject>(item2.Value.Event.ObjectId, _a.ObjectsById);
					if (num3 != -1)
						text = _a.ObjectsById[num3].Value.Name;
					Program.Out.WriteLine("Error : {1}: Unable to find object {0} referenced in event", item2.Key.ToString(), text);
					Program.ExitCode = 1;
				}
			}
			ms_eventfixups.Clear();
			foreach (var item3 in ms_eventfixupids)
			{
				// IdReference fixups come from studio resource events; the owner lookup here also
				// bounds-checks the index before it reads the list.
				int num4 = GMAssets.FindIndexByIdRef<GMObject>(item3.Key, _a.ObjectsByIdRef);
				if (num4 >= 0)
					item3.Value.SubType = num4;
				else
                {
					string text2 = string.Empty;
					int num5 = GMAssets.FindIndexByIdRef<GMObject>(item3.Value.Event.ObjectIdRef, _a.ObjectsByIdRef);
					if (num5 >= 0 && num5 < _a.ObjectsByIdRef.Count)
						text2 = _a.ObjectsByIdRef[num5].Value.Name;
					Program.Out.WriteLine("Error : {1}: Unable to find object {0} referenced in event", item3.Key.name, text2);
					Program.ExitCode = 1;
				}
			}
			ms_eventfixups.Clear();
			foreach (KeyValuePair<string, GMObject> keyValuePair in _a.Objects)
			{
				// Parent lookup order is GUID, then IdReference, then name. A GUID or IdReference
				// that matches no object gives -100, the same value GMX_FindObject returns for an
				// unknown name.
				if (keyValuePair.Value.ParentGUID != Guid.Empty)
				{
					keyValuePair.Value.Parent = GMAssets.FindIndexByGuid<GMObject>(keyValuePair.Value.ParentGUID, _a.ObjectsById);
					if (keyValuePair.Value.Parent < 0)
						keyValuePair.Value.Parent = -100;
				}
				else if (keyValuePair.Value.ParentId != null)
				{
					keyValuePair.Value.Parent = GMAssets.FindIndexByIdRef<GMObject>(keyValuePair.Value.ParentId, _a.ObjectsByIdRef);
					if (keyValuePair.Value.Parent < 0)
						keyValuePair.Value.Parent = -100;
				}
				else
					keyValuePair.Value.Parent = GMX_FindObject(keyValuePair.Value.ParentName, _a.Objects);
			}
        }

        /// <summary>
        /// Reports, through Program.InternalError, identifiers in property and override values that
        /// resolve to nothing known. It depends on Parent having been set by ProcessFixups, since
        /// it walks the parent chain. Objects are checked in parallel, so errors from different
        /// objects may be printed in any order.
        /// </summary>
        public static void VerifyObjectVariables(GMAssets _a)
        {
            // The whole check is skipped when a preprocess path is set.
            if (!string.IsNullOrEmpty(Program.PreProcessPathName))
                return;

            // Set up resource index
            GMLCompile.ResolveResourceId(_a, ref ms_resourceIndex, "foo");

            // Check properties and overrides
            Parallel.ForEach(_a.Objects, kvp =>
            {
                GMObject obj = kvp.Value;
                // Objects with neither declared nor overridden properties have nothing to check.
                if (obj == null || (obj.Properties == null && obj.PropertyOverrides == null))
                    return;

                if (obj.PropertyOverrides != null)
                {
                    foreach (GMOverriddenProperty op in obj.PropertyOverrides)
                    {
                        // Overrides whose declaring property cannot be found are skipped without a
                        // message.
                        GMObjectProperty p = op.GetProperty(_a);
                        if (p == null)
                            continue;

                        // An override value that formats to null, meaning an empty string, has no
                        // identifiers to check. No known-name list is passed here, so only
                        // resources, scripts, extension functions and ancestor properties count as
                        // defined.
                        string value = GMObject.FormatVariableValue(p.type, p.multiselect, op.value, obj.Name, p, null);
                        if (value == null)
                            continue;

                        foreach (string undef in GMObject.GetUndefinedVariables(_a, obj, null, value))
                            Program.InternalError("Undefined variable '{0}' referenced in {1}'s variable '{2}'", undef, obj.Name, p.name);

                    }
                }

                if (obj.Properties != null)
                {
                    // Check all recursive parent properties as well
                    List<string> propNames = new List<string>();
                    int parent = obj.Parent;
                    // Walks the Parent chain until a negative index (-1, -2 or -100). A parent
                    // with null Properties is skipped, and a parent cycle would never end.
                    while (parent >= 0)
                    {
                        GMObject parentObj = _a.Objects[parent].Value;
                        // Ancestor values are formatted only so that FormatVariableValue reports
                        // type errors; the formatted text is discarded and only the names are
                        // kept.
                        foreach (GMObjectProperty p in parentObj.Properties ?? new List<GMObjectProperty>())
                        {
                            GMObject.FormatVariableValue(p.type, p.multiselect, p.value, obj.Name, p, null);
                            propNames.Add(p.name);
                        }
                        parent = parentObj.Parent;
                    }

                    // Own properties are checked in order, and each name is added after its own
                    // check. A value may therefore refer to ancestor properties and to own
                    // properties declared before it, but an own property declared later is
                    // reported. Example: a with value 1 followed by b with value 'a * 2' passes,
                    // while the reverse order reports 'a'.
                    foreach (GMObjectProperty p in obj.Properties)
                    {
                        string value = GMObject.FormatVariableValue(p.type, p.multiselect, p.value, obj.Name, p, null);
                        if (value == null)
                            continue;

                        foreach (string undef in GMObject.GetUndefinedVariables(_a, obj, propNames, value))
                            Program.InternalError("Undefined variable '{0}' referenced in {1}'s variable '{2}'", undef, obj.Name, p.name);

                        propNames.Add(p.name);
                    }                    
                }
            });
        }

        /// <summary>
        /// Returns the identifiers in value that are not keywords or known names and match no
        /// resource, script, extension function, entry in variables, or property of an ancestor of
        /// obj. The split uses only spaces, commas, brackets, parentheses and semicolons, so tokens
        /// joined by operators without spaces stay one token and go to
        /// GMLCompile.IsValidDottedIdentifier as they are. String contents are removed first, so
        /// text inside quotes is never reported.
        /// </summary>
        public static IEnumerable<string> GetUndefinedVariables(GMAssets a, GMObject obj, List<string> variables, string value)
        {
            // Search for variables in this code
            IList<string> undefinedVars = new List<string>();
            value = GMObject.RemoveCommentsAndStrings(value);
            string[] identifiers = value.Split(new char[] { ' ', ',', '[', ']', '(', ')', ';' });
            for (int i = 0; i < identifiers.Length; i++)
            {
                string ident = identifiers[i];

                // Check if it's definitely global
                if (ident.StartsWith("global."))
                    continue;

                // Strip off specific instance keywords - assume we reference the proper objects
                if (ident.StartsWith("self."))
                    ident = ident.Remove(0, 5);
                if (ident.StartsWith("other."))
                {
                    undefinedVars.Add(value); // check value that contains "other." rather than just the individual identifier
                    continue;
                }

                // Strip off array indexing or member access, we only care about the first part
                if (ident.Contains('.'))
                    ident = ident.Split(new char[] { '.' })[0];

                // If it's a keyword, then ignore it
                if (ident.Length > 0 && GMLCompile.IsValidDottedIdentifier(ident) && !GMLCompile.IsKnownName(ident, true))
                {
                    // Check if it's an object first
                    if (GMLCompile.ResolveResourceId(a, ref ms_resourceIndex, ident) != -1)
                        continue;

                    // Check if it's a script name
                    string scriptName = string.Format("gml_Script_{0}", ident);
                    if (a.Scripts.Any(f => f.Key == scriptName))
                        continue;

                    // Check if it's a function from another extension
                    if (WADSaver<GML2VM>.ScriptInfos != null && WADSaver<GML2VM>.ScriptInfos.ContainsKey(scriptName))
                        continue;

                    // Check if it's a property from this object
                    if (variables != null && variables.Any(v => v == ident))
                        continue;

                    // Check if it's a parent property
                    if (GMObject.GetPropertyInParent(a, obj.Parent, ident) != null)
                        continue;

                    // It's often false if we have 'new Something(..)', so just ignore that
                    if (ident == "new")
                        continue;

                    // Seems to be undefined, so add it to the list
                    undefinedVars.Add(ident);
                }
            }
            // The list may contain duplicates when the same undefined name appears more than once.
            return undefinedVars;
        }

        /// <summary>
        /// Returns true when any token of value, with a leading self. removed, is one of variables;
        /// null variables always give false. This finds inherited property values that depend on a
        /// property this object overrides. Example: with variables {hp}, 'self.hp * 2' gives true,
        /// but 'other.hp' gives false because only self. is stripped.
        /// </summary>
        private static bool ShouldReevaluate(List<string> variables, string value)
        {
            value = GMObject.RemoveCommentsAndStrings(value);
            string[] identifiers = value.Split(new char[] { ' ', ',', '[', ']', '(', ')', ';' });
            foreach (string ident in identifiers)
            {
                if (ident.StartsWith("self."))
                {
                    string s = ident.Remove(0, 5);
                    if (variables != null && variables.Contains(s))
                        return true;
                }
                else if (variables != null && variables.Contains(ident))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Drops the contents of double-quoted strings and leaves everything else, including
        /// comment text, unchanged. Each quote not preceded by a backslash is removed and toggles
        /// the in-string state, and each quoted run is replaced by one space so the tokens on
        /// either side stay separate. Example: a="xy"+b becomes 'a= +b'.
        /// </summary>
        private static string RemoveCommentsAndStrings(string value)
        {
            int quotedStringDepth = 0;
            string newValue = "";
            bool wasChar = false;

            for (int i = 0; i < value.Length; i++)
            {
                // An escaped quote falls through as an ordinary character; it is kept outside
                // strings and dropped inside them.
                if (value[i] == '\"' && (i == 0 || value[i-1] != '\\'))
                {
                    // Strings are kept, but their contents are discarded
                    if (!wasChar)
                    {
                        // wasChar stays true inside a string and across back-to-back strings, so
                        // adjacent literals such as "a""b" yield one space, not two.
                        newValue += " ";
                        wasChar = true;
                    }
                    quotedStringDepth++;
                    continue;
                }

                // An odd depth means the character is inside a string.
                if ((quotedStringDepth & 1) == 0)
                {
                    newValue += value[i];
                    wasChar = false;
                }
            }

            return newValue;
        }

        /// <summary>
        /// Searches the object at index parent in ObjectsById, then its ancestors through each
        /// object's Parent, for a declared property with the given name, and returns the first one
        /// found. A negative index ends the search with null.
        /// </summary>
        public static GMObjectProperty GetPropertyInParent(GMAssets a, int parent, string property)
        {
            if (parent >= 0 && parent <= a.ObjectsById.Count)
            {
                GMObject parentObj = a.ObjectsById[parent].Value;
                if (parentObj.Properties != null)
                {
                    foreach (GMObjectProperty op in parentObj.Properties)
                    {
                        if (op.name == property)
                            return op;
                    }
                }

                // Not here - try further up
                return GMObject.GetPropertyInParent(a, parentObj.Parent, property);
            }

            // No such object
            return null;
        }

        /// <summary>
        /// Makes the same walk as GetPropertyInParent but over ObjectsByIdRef and
        /// PropertyOverrides, matching propertyIdRef with ==. GenerateReevaluateVariables uses it
        /// to find the nearest ancestor override of an inherited property.
        /// </summary>
        public static GMOverriddenProperty GetOverriddenProperty(GMAssets a, int parent, IdReference property)
        {
            if (parent >= 0 && parent <= a.ObjectsByIdRef.Count)
            {
                GMObject parentObj = a.ObjectsByIdRef[parent].Value;
                if (parentObj.PropertyOverrides != null)
                {
                    foreach (GMOverriddenProperty op in parentObj.PropertyOverrides)
                    {
                        if (op.propertyIdRef == property)
                            return op;
                    }
                }

                // Not here - try further up
                return GMObject.GetOverriddenProperty(a, parentObj.Parent, property);
            }

            // No such object
            return null;
        }
		
		/// <summary>
		/// Maps an object name from the legacy XML format to an index in _objs, or to a negative
		/// code: -1 for self, -2 for other, and -100 for '&lt;undefined&gt;' or a name not in the
		/// list. CreateEvents treats -100 as a reference to resolve later by name.
		/// </summary>
		public static int GMX_FindObject(string _name, IList<KeyValuePair<string, GMObject>> _objs)
        {
			int num = -1;
            switch (_name)
            {
                case "self":
                    num = -1;
                    break;
                case "other":
                    num = -2;
                    break;
                case "<undefined>":
                    num = -100;
                    break;
                default:
				    num = GMAssets.FindIndexByName<GMObject>(_name, _objs);
					if (num < 0)
						num = -100;
					break;
			}
			return num;
		}
		/// <summary>
		/// Builds the per-type event table from the &lt;event&gt; children of an XML events node.
		/// The subtype comes from enumb, or from ename resolved as an object name, and ename wins
		/// when both are present. Events of each type keep their document order. Every node needs
		/// an eventtype attribute in 0..12, because the result always has exactly 13 slots; a
		/// missing attribute throws.
		/// </summary>
		public static IList<IList<SubTypeAndEvent>> CreateEvents(GMAssets _a, XmlNode _n)
        {
            XmlNodeList xmlNodeList = _n.SelectNodes("event");
            Dictionary<int, List<SubTypeAndEvent>> dictionary = new Dictionary<int, List<SubTypeAndEvent>>();
            int num = 0;
            foreach (XmlNode xmlNode in xmlNodeList)
            {
                int num2 = 0;
                if (xmlNode.Attributes["enumb"] != null)
                    num2 = Convert.ToInt32(xmlNode.Attributes["enumb"].Value);
                if (xmlNode.Attributes["ename"] != null)
                    num2 = GMObject.GMX_FindObject(xmlNode.Attributes["ename"].Value, _a.Objects);
                int num3 = Convert.ToInt32(xmlNode.Attributes["eventtype"].Value);
                GMEvent @event = new GMEvent(_a, xmlNode);
                if (num < num3)
                    num = num3;
                if (!dictionary.TryGetValue(num3, out List<SubTypeAndEvent> list))
                {
                    list = new List<SubTypeAndEvent>();
                    dictionary.Add(num3, list);
                }
                SubTypeAndEvent SubTypeAndEvent = new SubTypeAndEvent(num2, @event);
                // An unresolved collision object is queued by its name so ProcessFixups can patch
                // the subtype once all objects are loaded.
                if (num2 == -100)
                    GMObject.ms_fixups.Add(new KeyValuePair<string, SubTypeAndEvent>(xmlNode.Attributes["ename"].Value, SubTypeAndEvent));
                list.Add(SubTypeAndEvent);
            }
            // The table size is fixed at slots 0 through 12, and a slot stays empty when no event
            // of that type exists.
            num = 12;
            List<IList<SubTypeAndEvent>> list2 = new List<IList<SubTypeAndEvent>>(13);
            for (int i = 0; i <= num; i++)
                list2.Add(new List<SubTypeAndEvent>());
            foreach (KeyValuePair<int, List<SubTypeAndEvent>> item in dictionary)
            {
                List<SubTypeAndEvent> list3 = new List<SubTypeAndEvent>();
                foreach (SubTypeAndEvent item2 in item.Value)
                    list3.Add(item2);
                // Each used type slot is replaced by a fresh copy of its grouped list.
                list2[item.Key] = list3;
            }
            return list2;
        }

		/// <summary>
		/// Reads an object from a legacy XML file. Elements under the root are handled by name in
		/// document order, and unknown ones are printed and ignored. If the file cannot be loaded,
		/// an error is reported and the object keeps default values and has no vertex list.
		/// </summary>
		public GMObject(GMAssets _a, string _gmxName)
        {
            XmlDocument xmlDocument = new XmlDocument();
            // A null XmlResolver stops the loader from resolving external entities or DTDs.
            xmlDocument.XmlResolver = null;
			try
			{
				xmlDocument.Load(_gmxName);
			}
			catch (Exception ex)
			{
				Program.InternalError("Unable to load xml file {0} " + ex.Message, _gmxName);
				return;
			}
            this.SourceFileName = _gmxName;

            this.PhysicsShapeVertices = new List<GMPhysicsShapeVertex>();
            XmlNodeList nodes = xmlDocument.SelectNodes("/object/*");
			foreach (XmlNode node in nodes)
			{
				string name = node.Name;
                switch (name)
                {
                    // Points are 'x,y' pairs parsed with the invariant culture, so '3.5,2' gives X
                    // 3.5 and Y 2 in any locale.
                    case "PhysicsShapePoints":
                        foreach (object obj in node.SelectNodes("point"))
                        {
                            XmlNode xmlNode = (XmlNode)obj;
                            string[] array = xmlNode.InnerText.Split(new char[] { ',' });
                            GMPhysicsShapeVertex item = new GMPhysicsShapeVertex
                            {
                                X = Convert.ToSingle(array[0], CultureInfo.InvariantCulture.NumberFormat),
                                Y = Convert.ToSingle(array[1], CultureInfo.InvariantCulture.NumberFormat)
                            };
                            this.PhysicsShapeVertices.Add(item);
                        }
                        // Elements are handled in document order, so this shift uses whatever
                        // SpriteIndex and PhysicsObjectShape hold at this point; spriteName and
                        // PhysicsObjectShape must appear earlier in the file to affect it.
                        if (this.SpriteIndex >= 0 && this.PhysicsShapeVertices.Count > 0)
                        {
                            GMSprite value = _a.Sprites[this.SpriteIndex].Value;
                            float xOrig = value.XOrig;
                            float yOrig = value.YOrig;
                            // A shape value above zero shifts every point; otherwise only the
                            // first point is shifted.
                            if (this.PhysicsObjectShape > 0)
                            {
                                for (int i = 0; i < this.PhysicsShapeVertices.Count; i++)
                                {
                                    this.PhysicsShapeVertices[i].X -= xOrig;
                                    this.PhysicsShapeVertices[i].Y -= yOrig;
                                }
                            }
                            else
                            {
                                this.PhysicsShapeVertices[0].X -= xOrig;
                                this.PhysicsShapeVertices[0].Y -= yOrig;
                            }
                        }
                        break;
                    case "PhysicsObjectAngularDamping":
                        this.PhysicsObjectAngularDamping = Convert.ToSingle(node.InnerText, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "persistent":
                        this.Persistent = GMAssets.ParseBool(node.InnerText);
                        break;
                    case "maskName":
                        // A mask name that matches no sprite leaves a negative index.
                        this.Mask = GMAssets.FindIndexByName<GMSprite>(node.InnerText, _a.Sprites);
                        break;
                    case "PhysicsObjectGroup":
                        this.PhysicsObjectGroup = Convert.ToInt32(node.InnerText);
                        break;
                    case "parentName":
                        this.ParentName = node.InnerText;
                        break;
                    case "PhysicsObjectShape":
                        this.PhysicsObjectShape = Convert.ToInt32(node.InnerText);
                        break;
                    case "PhysicsObjectKinematic":
                        this.PhysicsObjectKinematic = GMAssets.ParseBool(node.InnerText);
                        break;
                    case "PhysicsObjectSensor":
                        this.PhysicsObjectSensor = GMAssets.ParseBool(node.InnerText);
                        break;
                    case "visible":
                        this.Visible = GMAssets.ParseBool(node.InnerText);
                        break;
                    case "PhysicsObjectFriction":
                        this.PhysicsObjectFriction = Convert.ToSingle(node.InnerText, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "PhysicsObjectDensity":
                        this.PhysicsObjectDensity = Convert.ToSingle(node.InnerText, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "PhysicsObjectRestitution":
                        this.PhysicsObjectRestitution = Convert.ToSingle(node.InnerText, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "solid":
                        this.Solid = GMAssets.ParseBool(node.InnerText);
                        break;
                    case "PhysicsObjectAwake":
                        this.PhysicsObjectAwake = GMAssets.ParseBool(node.InnerText);
                        break;
                    case "spriteName":
                        this.SpriteIndex = GMAssets.FindIndexByName<GMSprite>(node.InnerText, _a.Sprites);
                        break;
                    case "PhysicsObject":
                        this.PhysicsObject = GMAssets.ParseBool(node.InnerText);
                        break;
                    case "PhysicsObjectLinearDamping":
                        this.PhysicsObjectLinearDamping = Convert.ToSingle(node.InnerText, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "depth":
                        this.Depth = Convert.ToInt32(node.InnerText);
                        break;
                    case "events":
                        // Inside CreateEvents, collision events with unknown target names are
                        // queued for ProcessFixups.
                        this.Events = GMObject.CreateEvents(_a, node);
                        break;
                    default:
				        Program.Out.WriteLine("GMObject - Unable to parse node - {0} - text - {1}", node.Name, node.InnerText);
                        break;
                }
			}
			
		}
    
        /// <summary>
        /// Loads an object from a studio resource. SourceFileName is set first because
        /// SetFromResource passes it to every event and derives event code paths from it. Example:
        /// project directory P and name obj_a give P/objects/obj_a/obj_a.yy.
        /// </summary>
        public GMObject(GMAssets _a, IdReference _id)
        {
            IdRef = _id;
            SourceFileName = Path.Combine(Path.GetDirectoryName(ProjectInfo.GetProjectPath(_id.project)), "objects", _id.name, _id.name + ".yy");
            this.PhysicsShapeVertices = new List<GMPhysicsShapeVertex>();
			SetFromResource(_a, _id);
			if (this.Events == null)
				this.Events = new List<IList<SubTypeAndEvent>>();
		}
        
        /// <summary>
        /// Loads an object from a parsed JSON dictionary read from _filename; SourceFileName is set
        /// before SetFromJson because event code lookup derives paths from it.
        /// </summary>
        public GMObject(GMAssets _a, string _filename, Dictionary<string, object> _object)
        {
            this.SourceFileName = _filename;
            this.PhysicsShapeVertices = new List<GMPhysicsShapeVertex>();
			SetFromJson(_a, _filename, _object);
			if (this.Events == null)
				this.Events = new List<IList<SubTypeAndEvent>>();
		}
        /// <summary>
        /// Reads every key of the dictionary, ignoring a fixed set of keys and printing unknown
        /// ones. Events gets 15 empty slots first, so every event type must be in 0..14. Physics
        /// vertices are shifted by the sprite origin only after all keys are read, so key order
        /// does not affect the shift.
        /// </summary>
        public void SetFromJson(GMAssets _a, string _filename, Dictionary<string, object> _object)
        {
            // Name is taken before the loop because event code files are looked up by object name
            // while eventList is processed, and eventList may come before the name key.
            if (_object.ContainsKey("name"))
                Name = (_object["name"] as string);
            Events = new List<IList<SubTypeAndEvent>>(15);
            for (int i = 0; i <= 14; i++)
                Events.Add(new List<SubTypeAndEvent>());
            foreach (KeyValuePair<string, object> e in _object)
            {
                switch (e.Key)
                {
                    case "parentId":
                    case "spriteIndex":
                    case "parentName":
                    case "maskName":
                    case "resourcePath":
                    case "modelName":
                    case "resourceType":
                    case "ResourceTreeIndex":
                    case "ResourceTreePath":
                    case "mvc":
                    case "spriteName":
                    case "IsDnD":
                        break;
                    case "id":
                        // GUID is copied into each event's ObjectId below, so it reaches the
                        // events only if id is enumerated before eventList.
                        GUID = new System.Guid(Convert.ToString(e.Value));
                        break;
                    case "physicsSensor":
                        this.PhysicsObjectSensor = Convert.ToBoolean(e.Value);
                        break;
                    case "properties":
                        // A value that is not a list leaves Properties unchanged.
                        if (e.Value is List<object> propertyList)
                        {
                            Properties = new List<GMObjectProperty>();
                            foreach (var it in propertyList)
                            {
                                GMObjectProperty property = new GMObjectProperty(_a, (Dictionary<string, object>)it);
                                Properties.Add(property);
                            }
                        }
                        break;
                    case "persistent":
                        this.Persistent = Convert.ToBoolean(e.Value);
                        break;
                    case "physicsDensity":
                        this.PhysicsObjectDensity = Convert.ToSingle(e.Value, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "physicsRestitution":
                        this.PhysicsObjectRestitution = Convert.ToSingle(e.Value, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "spriteId":
                        this.SpriteIndex = GMAssets.FindIndexByGuid<GMSprite>(new System.Guid(Convert.ToString(e.Value)), _a.SpritesById);
                        break;
                    case "visible":
                        this.Visible = Convert.ToBoolean(e.Value);
                        break;
                    case "overriddenProperties":
                        if (e.Value is List<object> PropList)
                        {
                            PropertyOverrides = new List<GMOverriddenProperty>();
                            foreach (var it in PropList)
                            {
                                GMOverriddenProperty prop = new GMOverriddenProperty((Dictionary<string, object>)it);
                                PropertyOverrides.Add(prop);
                            }
                        }
                        break;
                    case "physicsStartAwake":
                        this.PhysicsObjectAwake = Convert.ToBoolean(e.Value);
                        break;
                    case "eventList":
                        if (e.Value is List<object> eventList)
                        {
                            EventList = new List<GMEvent>();
                            foreach (var it in eventList)
                            {
                                GMEvent ev = new GMEvent(_a, SourceFileName, (Dictionary<string, object>)it);
                                ev.ObjectId = GUID;
                                EventList.Add(ev);
                            }
                        }
                        else
                        {
                            EventList = new List<GMEvent>();
                            // A dictionary-shaped value is turned into the list by
                            // GMAssets.BuildIListFromArray.
                            _a.BuildIListFromArray((e.Value as Dictionary<string, object>), (IList)EventList, this);
                        }
                        // Both branches create EventList before this loop.
                        foreach (GMEvent listedEvent in EventList)
                        {
                            if (listedEvent == null)
                                continue;
                            // Events with no external code file come back null; they stay in
                            // EventList but are not added to Events.
                            SubTypeAndEvent subTypeAndEvent = SubTypeAndEventFromEvent(_a, listedEvent);
                            if (subTypeAndEvent != null)
                                Events[listedEvent.EventType].Add(subTypeAndEvent);
                        }
                        break;
                    case "maskSpriteId":
                        this.Mask = GMAssets.FindIndexByGuid<GMSprite>(new System.Guid(Convert.ToString(e.Value)), _a.SpritesById);
                        break;
                    case "physicsShapePoints":
                        if (e.Value is List<object> pointsl)
                        {
                            foreach (var it in pointsl)
                            {
                                Dictionary<string, object> pointd = (Dictionary<string, object>) it;
                                this.PhysicsShapeVertices.Add(new GMPhysicsShapeVertex(pointd));
                            }
                        }
                        else
                            _a.BuildIListFromArray((e.Value as Dictionary<string, object>), this.PhysicsShapeVertices, this);
                        break;
                    case "parentObjectId":
                        this.ParentGUID = new System.Guid(Convert.ToString(e.Value));
                        break;
                    case "name":
                        Name = (e.Value as string);
                        break;
                    case "physicsAngularDamping":
                        this.PhysicsObjectAngularDamping = Convert.ToSingle(e.Value, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "solid":
                        this.Solid = Convert.ToBoolean(e.Value);
                        break;
                    case "physicsLinearDamping":
                        this.PhysicsObjectLinearDamping = Convert.ToSingle(e.Value, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "physicsShape":
                        this.PhysicsObjectShape = Convert.ToInt32(e.Value);
                        break;
                    case "physicsKinematic":
                        this.PhysicsObjectKinematic = Convert.ToBoolean(e.Value);
                        break;
                    case "physicsObject":
                        this.PhysicsObject = Convert.ToBoolean(e.Value);
                        break;
                    case "physicsGroup":
                        this.PhysicsObjectGroup = Convert.ToInt32(e.Value);
                        break;
                    case "physicsFriction":
                        this.PhysicsObjectFriction = Convert.ToSingle(e.Value, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "depth":
                        this.Depth = Convert.ToInt32(e.Value);
                        break;
                    default:
				        Program.Out.WriteLine("GMObject - Unable to parse json entry - {0} - text - {1}", e.Key, e.Value);
                        break;
                }
			}

			// Adjust physics vertices
			if (this.SpriteIndex >= 0 && this.PhysicsShapeVertices.Count > 0)
			{
				if (this.PhysicsObjectShape > 0)
				{
					for (int i = 0; i < this.PhysicsShapeVertices.Count; i++)
						this.AdjustPhysicsVertex(_a, this.PhysicsShapeVertices[i]);
				}
				else
					this.AdjustPhysicsVertex(_a, this.PhysicsShapeVertices[0]);
			}

			// Check sprite similarly
			if (this.SpriteIndex >= 0)
			{
				GMSprite sprite = _a.Sprites[this.SpriteIndex].Value;
				if (sprite.SpriteNoExport)
					Program.InternalError("object {0} uses sprite {1} which is not being exported", this.Name, sprite.Name);
			}
			// An object whose sprite or mask is marked not to be exported gets an internal error
			// naming both the object and the resource.
			if (this.Mask >= 0)
			{
				GMSprite mask = _a.Sprites[this.Mask].Value;
				if (mask.SpriteNoExport)
					Program.InternalError("object {0} uses mask {1} which is not being exported", this.Name, mask.Name);
			}
        }
        /// <summary>
        /// Reads fields from the already-loaded studio resource. The cast assumes _id.resource is a
        /// SolbeTec GMObject; a null go throws on its first use.
        /// </summary>
        public void SetFromResource(GMAssets _a, IdReference _id)
        {
            SolbeTec.Resources.GMObject go = _id.resource as SolbeTec.Resources.GMObject;
            Name = (go.name);

            // ProcessFixups later turns ParentId into the Parent index.
            ParentId = GMAssets.RefOf(go.parentObjectId);

            Events = new List<IList<SubTypeAndEvent>>(15);
            for (int i = 0; i <= 14; i++)
                Events.Add(new List<SubTypeAndEvent>());

			// Create list of properties  
			this.Properties = new List<GMObjectProperty>();
			foreach (SolbeTec.Resources.GMObjectProperty prop in go.properties)
				this.Properties.Add(new GMObjectProperty(_a, prop.id));

			this.PropertyOverrides = new List<GMOverriddenProperty>();
			foreach (SolbeTec.Resources.GMOverriddenProperty over in go.overriddenProperties)
				this.PropertyOverrides.Add(new GMOverriddenProperty(over.id));

			// The sprite and the mask are found by IdReference, so SpritesByIdRef must already be
			// filled.
			this.SpriteIndex = GMAssets.FindIndexByIdRef<GMSprite>(go.spriteId, _a.SpritesByIdRef);
            this.Solid = go.solid;
            this.Visible = go.visible;
            this.Persistent = go.persistent;
            this.Mask = GMAssets.FindIndexByIdRef<GMSprite>(go.spriteMaskId, _a.SpritesByIdRef);
            this.EventList = new List<GMEvent>();
            foreach (SolbeTec.Resources.GMEvent ev in go.eventList)
            {
                GMEvent gmev = new GMEvent(_a, SourceFileName, ev);
                // ObjectIdRef lets ProcessFixups name the owning object when the event's collision
                // target cannot be found.
                gmev.ObjectIdRef = _id;
                EventList.Add(gmev);
                // This call also queues the event's collision target for ProcessFixups, and it
                // returns null when no code file exists.
                SubTypeAndEvent SubTypeAndGMEvent = SubTypeAndEventFromEvent(_a, gmev);

                if (SubTypeAndGMEvent != null)
                    Events[gmev.EventType].Add(SubTypeAndGMEvent);
            }

            this.PhysicsObject = go.physicsObject;
            this.PhysicsObjectSensor = go.physicsSensor;
            this.PhysicsObjectShape = go.physicsShape;
            this.PhysicsObjectDensity = go.physicsDensity;
            this.PhysicsObjectRestitution = go.physicsRestitution;
            this.PhysicsObjectGroup = go.physicsGroup;
            this.PhysicsObjectLinearDamping = go.physicsLinearDamping;
            this.PhysicsObjectAngularDamping = go.physicsAngularDamping;
            this.PhysicsObjectFriction = go.physicsFriction;
            this.PhysicsObjectAwake = go.physicsStartAwake;
            this.PhysicsObjectKinematic = go.physicsKinematic;
            // Vertices are shifted only after all fields are set, since the shift needs both
            // SpriteIndex and PhysicsObjectShape.
            foreach(Point p in go.physicsShapePoints)
            {
                this.PhysicsShapeVertices.Add(new GMPhysicsShapeVertex(p.x, p.y));
            }

            // Adjust physics vertices
            if (this.SpriteIndex >= 0 && this.PhysicsShapeVertices.Count > 0)
            {
                if (this.PhysicsObjectShape > 0)
                {
                    for (int i = 0; i < this.PhysicsShapeVertices.Count; i++)
                        this.AdjustPhysicsVertex(_a, this.PhysicsShapeVertices[i]);
                }
                else
                    this.AdjustPhysicsVertex(_a, this.PhysicsShapeVertices[0]);
            }

            // Check sprite similarly
            if (this.SpriteIndex >= 0)
            {
                GMSprite sprite = _a.Sprites[this.SpriteIndex].Value;
                if (sprite.SpriteNoExport)
                    Program.InternalError("object {0} uses sprite {1} which is not being exported", this.Name, sprite.Name);
            }
            if (this.Mask >= 0)
            {
                GMSprite mask = _a.Sprites[this.Mask].Value;
                if (mask.SpriteNoExport)
                    Program.InternalError("object {0} uses mask {1} which is not being exported", this.Name, mask.Name);
            }
        }

        /// <summary>
        /// Builds GML that first calls event_inherited(), then assigns each declared property its
        /// default and each override its value, and appends this code as a new event with subtype 0
        /// in event slot 14. Overrides are written after defaults, so they win when the code runs.
        /// It needs Parent from ProcessFixups and an Events table with at least 15 slots. Example:
        /// a Real property speed of 4 and a Real override hp of 10 give 'event_inherited();'
        /// followed by 'speed=4;hp=10;'.
        /// </summary>
        public void GeneratePreCreateEvent(GMAssets _a)
        {
            StringBuilder sb = new StringBuilder(128);

            // Add inherited call first
            sb.AppendLine("event_inherited();");
            
            if (Properties != null)
            {
                // Add default properties set by us
                foreach (GMObjectProperty prop in Properties)
                    GMObject.AppendPrecreateVariable(sb, prop.name, prop.type, prop.value, prop.multiselect, Name, prop, null);
            }

            if (PropertyOverrides != null)
            {
                // Add overridden property values
                List<string> overriddenNames = new List<string>();
                foreach (GMOverriddenProperty prop in PropertyOverrides)
                {
                    // The declaring property supplies name, type and multiselect, the override
                    // supplies the value, and overrides with no declaring property are skipped.
                    GMObjectProperty op = prop.GetProperty(_a);
                    if (op == null)
                        continue;

                    GMObject.AppendPrecreateVariable(sb, op.name, op.type, prop.value, op.multiselect, Name, op, null);
                    overriddenNames.Add(op.name);
                }

                // Add additional event code for all parent properties requiring reevaluation
                if (this.Parent >= 0)
                {
                    GMObject parentObj = _a.Objects[this.Parent].Value;

                    // Search for properties that must be re-evaluated
                    GenerateReevaluateVariables(sb, _a, parentObj, overriddenNames);
                }
            }

            // Add event to object
            GMEvent _ev = new GMEvent();
            // The generated code is carried by one action built from the code text.
            GMAction action = new GMAction(603, sb.ToString());
            _ev.Actions.Add(action);
            this.Events[14].Add(new SubTypeAndEvent(0, _ev));
        }

        /// <summary>
        /// Walks from parent up its ancestor chain, looking for a declared property that is not in
        /// variables and whose value mentions one of them. The first such property is appended,
        /// with the nearest ancestor override's value if one exists, and the method returns.
        /// Nothing is appended when variables is null or empty. Example: with hp overridden and a
        /// parent property maxhp whose value is 'hp * 2', 'maxhp=hp * 2;' is appended so maxhp is
        /// recomputed from the new hp.
        /// </summary>
        public static void GenerateReevaluateVariables(StringBuilder b, GMAssets _a, GMObject parent, List<string> variables)
        {
            if (variables == null || variables.Count == 0)
                return;

            // The override lookup starts at parent's own parent, found through its ParentId in
            // ObjectsByIdRef.
            int parentIdx = GMAssets.FindIndexByIdRef<GMObject>(parent.ParentId, _a.ObjectsByIdRef);
            GMObject obj = parent;
            while (true)
            {
                if (obj.Properties != null)
                {
                    foreach (GMObjectProperty prop in obj.Properties)
                    {
                        if (variables.Contains(prop.name))
                            continue; // already set by us

                        if (!ShouldReevaluate(variables, prop.value))
                            continue; // doesn't reference overridden values

                        GMOverriddenProperty over = GetOverriddenProperty(_a, parentIdx, prop.IdRef);
                        string value = (over == null) ? prop.value : over.value;

                        GMObject.AppendPrecreateVariable(b, prop.name, prop.type, value, prop.multiselect, parent.Name, prop, null);
                        return;
                    }
                }
                int num = obj.Parent;
                if (num >= 0)
                {
                    // Ancestors are reached by using Parent as an index into ObjectsByIdRef.
                    obj = _a.ObjectsByIdRef[num].Value;
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Writes one 'name=value;' statement after formatting the value. Real, integer, boolean,
        /// expression, colour and resource assignments are appended without a line break, while
        /// string and list ones end with one. A null formatted value, which comes only from empty
        /// input, falls back to 0, to [] for a multiselect list, or to noone for a resource. Types
        /// not listed write nothing.
        /// </summary>
        public static void AppendPrecreateVariable(StringBuilder _b, string _name, eObjectPropertyType _type, string _value, bool _multiselect, string _resourceName, GMObjectProperty _prop, string _roomName)
        {
            _value = FormatVariableValue(_type, _multiselect, _value, _resourceName, _prop, _roomName);

            switch (_type)
            {
                case eObjectPropertyType.Real:
                case eObjectPropertyType.Integer:
                case eObjectPropertyType.Boolean:
                case eObjectPropertyType.Expression:
                case eObjectPropertyType.Color:
                    _b.Append(_name + "=" + (_value ?? "0") + ";");
                    break;
                case eObjectPropertyType.String:
                    _b.AppendLine(_name + "=" + (_value ?? string.Empty) + ";");
                    break;
                case eObjectPropertyType.List:
                    if (_multiselect)
                        _b.AppendLine(_name + "=[" + (_value ?? string.Empty) + "];");
                    else
                        _b.AppendLine(_name + "=" + (_value ?? "0") + ";");
                    break;
                case eObjectPropertyType.Resource:
                    _b.Append(_name + "=" + (_value ?? "noone") + ";");
                    break;
            }
        }

        /// <summary>
        /// Turns a stored property value into GML source text for its type, reports values that
        /// plainly do not fit, and returns null when the result is empty. A null value gives "" for
        /// strings and 0 for every other type. typeToSee and roomText only feed the error message,
        /// which calls a value starting with a quote a string and anything else an expression.
        /// </summary>
        public static string FormatVariableValue(eObjectPropertyType _type, bool _multiselect, string _value, string _resourceName, GMObjectProperty _property, string _roomName)
        {
            if (_value == null)
            {
                if (_type == eObjectPropertyType.String)
                    return "\"\"";
                return "0";
            }

            eObjectPropertyType typeToSee =  _value.StartsWith("\"")? eObjectPropertyType.String: eObjectPropertyType.Expression;
            string roomText = (_roomName == null) ? "" : "room " + _roomName + " ";

            switch (_type)
            {
                case eObjectPropertyType.Boolean:
                    // We can get separate bools from XML & JSON
                    // We also need to write true/false to gml files
                    bool isBool;
                    float value = 0f;
                    // Accepts true or false in any case, or a number, and numbers of 0.5 or more
                    // count as true. Example: '1' and '0.7' give true, while '0.2' and 'False'
                    // give false. Any other value is reported and passed through unchanged.
                    if (!bool.TryParse(_value, out isBool) && !float.TryParse(_value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out value))
                    {
                        Program.InternalError("Not expecting {4} {0} assigned in {5}{1}'s variable '{2}' (expected {3})", _value, _resourceName, _property.name, _type, typeToSee, roomText);
                    }
                    else
                        _value = (isBool || value >= 0.5f) ? "true" : "false";
                    break;
                case eObjectPropertyType.List:
                    if (_multiselect)
                    {
                        if (!string.IsNullOrEmpty(_value))
                        {
                            // Multiselect values are normalised to ', ' separators, so 'a ,b,  c'
                            // becomes 'a, b, c'.
                            string[] values = _value.Split(',');
                            _value = values[0].Trim();
                            for (int i = 1; i < values.Length; i++)
                                _value += (", " + values[i].Trim());
                        }
                    }
                    break;
                case eObjectPropertyType.String:
                    // Add quotes
                    _value = "\"" + _value.Trim(new char[] { '\"' }) + "\"";
                    break;
                case eObjectPropertyType.Expression:
                    // We can't check this
                    break;
                default:
                    // Real, integer, colour, resource and any other remaining types report a value
                    // that starts with a quote but still return it.
                    if (_value.Length > 0 && _value[0] == '\"')
						Program.InternalError("Not expecting {4} {0} assigned in {5}{1}'s variable '{2}' (expected {3})", _value, _resourceName, _property.name, _type, typeToSee, roomText);
					break;
            }

            // An empty result becomes null, which AppendPrecreateVariable replaces with a default
            // and VerifyObjectVariables skips.
            return (_value.Length > 0)? _value: null;
        }

        // this is used to adjust the vertices for the fixture
        // the vertices should be adjusted with an offset determined
        // by the sprite origin.
        public void AdjustPhysicsVertex(GMAssets _a, GMPhysicsShapeVertex _point)
        {
            // SpriteIndex must be zero or more. Example: an origin of (16, 16) moves point (0, 0)
            // to (-16, -16).
            GMSprite sprite = _a.Sprites[this.SpriteIndex].Value;
            float xOrig = sprite.XOrig;
            float yOrig = sprite.YOrig;
            _point.X -= xOrig;
            _point.Y -= yOrig;
        }
        
        /// <summary>
        /// Wraps _ev with its event number as the subtype, queues any collision GUID or IdReference
        /// for ProcessFixups, and then loads the event's code from an external file. It returns
        /// null when no code file exists, and callers then leave the event out of Events; the fixup
        /// is queued in either case.
        /// </summary>
        public SubTypeAndEvent SubTypeAndEventFromEvent(GMAssets _a, GMEvent _ev)
        {
			SubTypeAndEvent SubTypeAndGMEvent = new SubTypeAndEvent(_ev.EventNum, _ev);
			// handle event number lookups
			if (_ev.EventCollisionId != System.Guid.Empty)
				ms_eventfixups.Add(new KeyValuePair<System.Guid, SubTypeAndEvent>(_ev.EventCollisionId, SubTypeAndGMEvent));
			if (_ev.EventCollisionIdRef != null)
				ms_eventfixupids.Add(new KeyValuePair<IdReference, SubTypeAndEvent>(_ev.EventCollisionIdRef, SubTypeAndGMEvent));

			// grab code from external gml files, if present
			GMEvent currentEvent = _ev;
            // The first candidate path is ReplacePath(SourceFileName)/objects/<Name>/<event
            // name><ext>, passed through ResolvePath. Example: for Name obj_a, a Step event with
            // subtype 0 and GML code gives .../objects/obj_a/Step_0.gml.
            string cfile = Path.Combine(_a.ReplacePath(this.SourceFileName), this.ResourceTreePath);
            string ext = (Program.DefaultCodeKind == eScriptKind.GML) ? ".gml" : ".js";
            cfile = Path.Combine(cfile, this.Name);

            string otherObjectName = currentEvent.EventCollisionIdRef?.name;
            string eventName = GetEventName_Simple(currentEvent.EventType, currentEvent.EventNum, otherObjectName);

			cfile = Path.Combine(cfile, eventName + ext);
            cfile = _a.ResolvePath(cfile);
			if (!File.Exists(cfile))
			{
				// try again
				cfile = Path.GetDirectoryName(this.SourceFileName);
                cfile = Path.Combine(cfile, eventName + ext);
			}
			if (File.Exists(cfile))
			{
				// The file's text replaces the first action's code, and the argument list is reset
				// to hold only that code; the event must already have at least one action.
				currentEvent.Actions[0].Code = File.ReadAllText(cfile);
				currentEvent.Actions[0].Args.Clear();
				currentEvent.Actions[0].Args.Add(currentEvent.Actions[0].Code);

				if (Program.ZeusProject)
				{
					// Zeus projects also register the code under a name built from the object
					// name, with spaces turned into underscores, and the event's ini code name.
					string code_name = "gml_Object_" + Name.Replace(' ', '_') + "_" + HTML5Saver.GetEventIniCodeName(currentEvent.EventType, currentEvent.EventNum);
					GMLCompile.AddZeusScriptCode(currentEvent.Actions[0].Code, code_name, cfile);
				}
			}
            else
            {
                SubTypeAndGMEvent = null;
            }

            return SubTypeAndGMEvent;
        }

        /// <summary>
        /// For each event in Events, computes the same code file name as SubTypeAndEventFromEvent.
        /// If an entry in _configFileChanges has that file name, the code is loaded from that entry
        /// instead. A matched replacement file that does not exist throws NotSupportedException,
        /// which ends the update at that event.
        /// </summary>
        public void UpdateEventCode(GMAssets _a, string _baseDir,List<string> _configFileChanges)
        {
            foreach (IList<SubTypeAndEvent> l in this.Events)
            {
                foreach (SubTypeAndEvent ste in l)
                {
                    // If external file changed, update event code

                    // grab code from external gml files, if present
                    GMEvent currentEvent = ste.Event;

                    string cfile = Path.Combine(_a.ReplacePath(this.SourceFileName), this.ResourceTreePath);
                    string ext = (Program.DefaultCodeKind == eScriptKind.GML) ? ".gml" : ".js";
                    cfile = Path.Combine(cfile, this.Name);

                    string otherObjectName = currentEvent.EventCollisionIdRef?.name;
                    string eventName = GetEventName_Simple(currentEvent.EventType, currentEvent.EventNum, otherObjectName);

                    cfile = Path.Combine(cfile, eventName + ext);

                    // Check for a config on this file
                    string configName = _configFileChanges.FirstOrDefault(c => Path.GetFileName(c).Equals(Path.GetFileName(cfile)));
                    if (!string.IsNullOrEmpty(configName))
                    {
                        // The part of cfile equal to its ReplacePath form is swapped for _baseDir,
                        // and the config entry is then taken relative to the resulting directory.
                        string strip = _a.ReplacePath(cfile);
                        cfile = cfile.Replace(strip, _baseDir);
                        cfile = _a.ResolvePath(Path.Combine(Path.GetDirectoryName(cfile), configName));
                        if (File.Exists(cfile))
                        {
                            currentEvent.Actions[0].Code = File.ReadAllText(cfile);
                            // Unlike the initial load, this replaces only the first argument, and
                            // any other arguments stay.
                            if (currentEvent.Actions[0].Args.Count == 0)
                                currentEvent.Actions[0].Args.Add(currentEvent.Actions[0].Code);
                            else
                                currentEvent.Actions[0].Args[0] = currentEvent.Actions[0].Code;
                        }
                        else
                        {
                            // We don't expect a config reference to NOT exist
                            throw new NotSupportedException("Config replacement event code '" + cfile + "' must exist");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the base name of the external code file: '&lt;type name&gt;_&lt;subtype&gt;', or
        /// for collision events '&lt;type name&gt;_&lt;other object name&gt;'. Example: type 3 with
        /// subtype 1 gives Step_1, and a collision against obj_wall gives the collision type's name
        /// followed by _obj_wall. A null _ename leaves the name ending in the underscore, and event
        /// types outside the 14 names throw.
        /// </summary>
        public string GetEventName_Simple(int _nEvent, int _nSubEvent, string _ename)
        {
            if (_nEvent == (int)EventType.Collision)
                return event2Name[_nEvent] + "_" + _ename;
            return event2Name[_nEvent] + "_" + _nSubEvent;
        }

		/// <summary>
		/// Reads an object stored in the binary format, where the field order below is the stream
		/// layout. The leading version must be 400, 430 or at least 820. For any other version,
		/// nothing more is read and the object keeps its default values.
		/// </summary>
		public GMObject(GMAssets _a, System.IO.Stream _stream)
		{
			// Reads a GMObject from file
			this.PhysicsShapeVertices = new List<GMPhysicsShapeVertex>();
			int num = BinaryIO.ReadInt(_stream);
			if (num == 400 || num == 430 || num >= 820)
			{
				this.SpriteIndex = BinaryIO.ReadInt(_stream);
				this.Solid = BinaryIO.ReadBool(_stream);
				this.Visible = BinaryIO.ReadBool(_stream);
				this.Depth = BinaryIO.ReadInt(_stream);
				this.Persistent = BinaryIO.ReadBool(_stream);
				this.Parent = BinaryIO.ReadInt(_stream);
				this.Mask = BinaryIO.ReadInt(_stream);
				// Version 400 stores no count and uses 8, while later versions read the count from
				// the stream.
				int num2 = 8;
				if (num == 430 || num >= 820)
					num2 = BinaryIO.ReadInt(_stream);

				this.Events = new List<IList<SubTypeAndEvent>>(num2);
				// The loop runs count + 1 times, so a count of 8 reads nine type lists, for slots
				// 0 through 8.
				for (int i = 0; i <= num2; i++)
				{
					List<SubTypeAndEvent> list = new List<SubTypeAndEvent>();
					int num3;
					// Each list is a run of subtype numbers, each followed by one event, and a
					// negative number ends the list.
					while ((num3 = BinaryIO.ReadInt(_stream)) >= 0)
					{
						GMEvent @event = new GMEvent(_a, _stream);
						SubTypeAndEvent item = new SubTypeAndEvent(num3, @event);
						list.Add(item);
					}
					this.Events.Add(list);
				}

				if (num >= 820)
				{
					this.PhysicsObject = BinaryIO.ReadBool(_stream);
					this.PhysicsObjectSensor = BinaryIO.ReadBool(_stream);
					this.PhysicsObjectShape = BinaryIO.ReadInt(_stream);
					this.PhysicsObjectDensity = BinaryIO.ReadFloat(_stream);
					this.PhysicsObjectRestitution = BinaryIO.ReadFloat(_stream);
					this.PhysicsObjectGroup = BinaryIO.ReadInt(_stream);
					this.PhysicsObjectLinearDamping = BinaryIO.ReadFloat(_stream);
					this.PhysicsObjectAngularDamping = BinaryIO.ReadFloat(_stream);
					// The vertex count comes before the fields added in version 821, and the
					// vertices come after them.
					int num4 = BinaryIO.ReadInt(_stream);
					if (num >= 821)
					{
						this.PhysicsObjectFriction = BinaryIO.ReadFloat(_stream);
						this.PhysicsObjectAwake = BinaryIO.ReadBool(_stream);
						this.PhysicsObjectKinematic = BinaryIO.ReadBool(_stream);
					}
					for (int j = 0; j < num4; j++)
					{
						GMPhysicsShapeVertex item = new GMPhysicsShapeVertex
						{
							X = BinaryIO.ReadFloat(_stream),
							Y = BinaryIO.ReadFloat(_stream)
						};
						this.PhysicsShapeVertices.Add(item);
					}
				}
			}
		}

        /// <summary>
        /// Sets up the event name table and creates the three fixup queues, which all objects share
        /// for the whole run until ProcessFixups clears them.
        /// </summary>
        static GMObject()
        {
            event2Name = new string[] { "Create", "Destroy", "Alarm", "Step", "Collision", "Keyboard", "Mouse", "Other", "Draw", "KeyPress", "KeyRelease", "Trigger", "CleanUp", "Gesture" };
            ms_fixups = new List<KeyValuePair<string,SubTypeAndEvent>>();
            ms_eventfixups = new List<KeyValuePair<System.Guid, SubTypeAndEvent>>();
            ms_eventfixupids = new List<KeyValuePair<SolbeTec.Resources.IdReference, SubTypeAndEvent>>();
		}

		/// <summary>
		/// XML collision events whose target object name was unknown when read; they are resolved
		/// by name.
		/// </summary>
		private static List<KeyValuePair<string, SubTypeAndEvent>> ms_fixups;
        /// <summary>
        /// JSON collision events queued by the target object's GUID.
        /// </summary>
        private static List<KeyValuePair<System.Guid, SubTypeAndEvent>> ms_eventfixups;
        /// <summary>
        /// Studio resource collision events queued by the target object's IdReference.
        /// </summary>
        private static List<KeyValuePair<SolbeTec.Resources.IdReference, SubTypeAndEvent>> ms_eventfixupids;

        /// <summary>
        /// Passed by reference to GMLCompile.ResolveResourceId on every resource lookup in this
        /// class.
        /// </summary>
        private static Dictionary<string, int> ms_resourceIndex;
    }
}
