/*
 * Tracks one named setting as a queue of values, each tagged with an ePrefZone priority; the
 * queue's current item and priority become value and priority. Values enter through the
 * constructor, add, set and update, and RestoreSetting trims entries above eDefault. A setting
 * with a non-empty inherited_from reads its value from PreferencesManager.GetCore while its queue
 * is empty. ReturnType is cached and recomputed after each change to the queue or the attached
 * Prefs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Core.Utils.Preferences
{
	public class Preference
	{
		private PriorityQueue<int, object> m_Queue;

		// Attributes
		private string m_Name;
        public string name
        {
            get { return m_Name; }
            internal set
            {
                // A name such as "a:b" becomes name "a" and inherited_from "b"; anything after a
                // second colon is dropped.
                if (value.Contains(':'))
                {
                    // inherited name
                    string[] split = value.Split(':');
                    // The recursive assignment takes the non-colon branch, which clears
                    // inherited_from, so the next line must run after it.
                    name = split[0];
                    this.inherited_from = split[1];
                    return;
                }
                this.inherited_from = "";
                m_Name = value;
            }
        }
		public string inherited_from { get; internal set; } // if != "" then this is a system pref and not overriden into local
		public bool isInherited { get { return inherited_from != ""; } }
		public object value
		{
			get
			{
				// Only an empty queue on an inherited setting reads the core value; every other
				// case returns the queue's item.
				if (m_Queue.Count == 0)
				{
					if (inherited_from != "")
					{
						return PreferencesManager.GetCore(inherited_from);
					}
				}

				return m_Queue.item;
			}
		}
		public ePrefZone priority { get { return (ePrefZone)m_Queue.priority; } }
		private Prefs m_Attributes;
        public Prefs Attributes
        {
            get
            {
                return m_Attributes;
            }
            internal set
            {
                m_Attributes = value;
                this.UpdateReturnType();

            }
        }

        private Type m_ReturnType = null;
        public Type ReturnType
		{
			get {
                if(m_ReturnType != null)
                {
                    return m_ReturnType;
                }
                this.UpdateReturnType();
				return m_ReturnType;
			}
			internal set { m_ReturnType = value; }
		}

        // Methods

        private void UpdateReturnType()
        {
			// Chooses the object whose runtime type becomes ReturnType: the queue item first, then
			// the core value named by this setting's inherited_from when no attributes are
			// attached, then the core value named by the attributes' inherited_from.
			object thePreferenceObject = null;
			m_ReturnType = null;
			if (this.m_Queue.Count > 0)
			{
				// Get type from queue
				thePreferenceObject = m_Queue.item;
			}
			else if (this.m_Attributes == null)
			{
				if (this.inherited_from != "")
				{
					// Grab type from data model
					thePreferenceObject = PreferencesManager.GetCore(this.inherited_from);
				}
			}
			else
			{
				if (this.Attributes.isInherited)
				{
					// Grab type from data model
					thePreferenceObject = PreferencesManager.GetCore(this.m_Attributes.inherited_from);
				}
			}

			if (thePreferenceObject != null)
			{
				m_ReturnType = thePreferenceObject.GetType();
			}
        }

		internal Preference(string _name, string _inherited_from, object _value, ePrefZone _priority, Prefs _attributes = null)
        {
            ReturnType = null;
			m_Queue = new PriorityQueue<int, object>();

			// The name setter may fill inherited_from from a colon suffix, but the next line
			// overwrites it with the argument.
			name = _name;
			inherited_from = _inherited_from;
			if (name == inherited_from)
			{
				inherited_from = "";
			}
			// Only non-inherited settings seed the queue, even with a null value; inherited ones
			// start empty and read through to the core value.
			if (!isInherited)
            {
                if(_value != null)
                {
                    ReturnType = _value.GetType();
                }
				m_Queue.add((int)_priority, _value);
			}
			// Assigned last because it recomputes ReturnType from the queue, replacing the type
			// taken from _value above.
			Attributes = _attributes;
            if(_priority == ePrefZone.eLocal)
                Console.WriteLine("Local Pref - {0} = {1}", _name, _value != null ? _value.ToString() : null);
		}

		internal Preference clone()
		{
			// The constructor seeds a non-inherited clone with a null eCurrent entry, which the
			// clear removes before the source entries are copied in index order with their
			// priorities.
			Preference clone = new Preference(this.name, this.inherited_from, null, ePrefZone.eCurrent, Attributes);

            clone.m_Queue.clear();
            clone.ReturnType = ReturnType;
            for (int i = 0; i < m_Queue.Count; i++)
            {
                KeyValuePair<int, object> item = m_Queue[i];
                clone.m_Queue.add(item.Key, item.Value);
            }

			return clone;
		}

		internal void add(ePrefZone _priority, object _value)
		{
			m_Queue.add((int)_priority, _value);
            UpdateReturnType();
        }

		internal void set(ePrefZone _priority, object _value)
		{
			if (m_Queue.Count > 0)
			{
				// Adds only when the new zone is at least the current priority and the value
				// differs from the current item: either is null, the types differ, or object !=
				// finds different references.
				if (m_Queue.priority <= (int)_priority && (m_Queue.item == null || _value == null || m_Queue.item.GetType() != _value.GetType() || m_Queue.item != _value))
				{
					m_Queue.add((int)_priority, _value);
					UpdateReturnType();
				}
			}
			else
			{
				m_Queue.add((int)_priority, _value);
				UpdateReturnType();
			}
		}

		internal void RestoreSetting()
		{
			int lastPriorityIndex = m_Queue.Count;

			if (m_Queue.Count > 1 )
			{
				// Scan priority queue to see if this preference has ever been set at ePrefZone.eDefault
				bool foundDefaultSetting = false;
				for (int i = 0; i < lastPriorityIndex; i++)
				{
					if (m_Queue.peek_priority(i) <= (int)ePrefZone.eDefault)
					{
						foundDefaultSetting = true;
						break;
					}
				}

				// Remove all queue settings from zones above ePrefZone.eDefault
				if (foundDefaultSetting)
				{
					// Runs only when the scan found an entry at or below eDefault, and stops once
					// the last entry is at or below it.
					while (m_Queue.priority_last > (int)ePrefZone.eDefault)
					{
						m_Queue.dequeue_last();
					}
				}
			}
		}


		public void update(object _value)
		{
			// An empty queue takes the value at eSystem without the null warning or a ReturnType
			// refresh.
			if (m_Queue.Count == 0)
			{
				m_Queue.add((int)ePrefZone.eSystem, _value);
				return;
			}

			if (_value == null)
			{
			    Log.WriteLine(eLog.Developer, "WARNING: Updating preference '" + name + "' to null");
			}

			bool bTypeDifferent = (m_Queue.item == null) || (_value == null) || (m_Queue.item.GetType() != _value.GetType());
			// The dynamic casts make != use the runtime types' operators, so equal boxed numbers
			// or equal strings count as unchanged and nothing is replaced.
			if ( bTypeDifferent || ((dynamic)m_Queue.item != (dynamic)_value) )
			{
				// Replaces the value of the entry at the last index while keeping that entry's
				// priority.
				KeyValuePair<int, object> last = m_Queue[m_Queue.Count - 1];
				m_Queue.dequeue_last();
				m_Queue.add(last.Key, _value);
                this.UpdateReturnType();
			}
		}

		public override string ToString()
		{
			return this.name + "  :  (" + m_Queue.priority.ToString() + ", " + m_Queue.item.ToString() + ")";
		}
	}
}
