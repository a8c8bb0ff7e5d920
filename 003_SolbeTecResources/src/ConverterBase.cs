/*
 * Reads IJSONSerialise objects from JSON through Newtonsoft; writing is not supported. ReadJson
 * loads the whole object into a JObject and hands it to CreateObject. CreateObject picks a
 * concrete type from the "resourceType" metadata, closing it over the "elementType" list when one
 * is present. Otherwise it falls back to the requested type and then to a DummyResource. It then
 * checks "resourceVersion" against the instance's own version and either populates directly or
 * routes the JSON through UpgradeObject. While populating, serializer.Context holds the instance
 * being filled and is then set back to its previous value.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    public class ConverterBase : JsonConverter
    {
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
				get { return false; }
        }

        /// <summary>
        /// Matches any type assignable to IJSONSerialise, so interfaces and every implementing
        /// class go through this converter unless a subclass overrides it.
        /// </summary>
        public override bool CanConvert(Type o)
        {
            return typeof(IJSONSerialise).IsAssignableFrom(o);
        }

        public override void WriteJson(JsonWriter _writer, object _value, JsonSerializer _serializer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns null when the object has no "resourceType" key; otherwise returns whatever
        /// SerialiseInfo.GetMetaData gives for that string, which may also be null.
        /// </summary>
        public SerialiseMetaData GetTypeMetaDataFromObject(JObject _object)
        {
            if(!_object.ContainsKey("resourceType"))
            {
                return null;
            }
            return SerialiseInfo.GetMetaData( _object["resourceType"].Value<string>() );
        }

        /// <summary>
        /// Returns null for a missing key, and SerialiseVersion.Parse also returns null for blank
        /// or dotless text, so loadedVersion can end up null.
        /// </summary>
        public SerialiseVersion GetVersionFromObject(JObject _object)
        {
            if (!_object.ContainsKey("resourceVersion"))
            {
                return null;
            }
            return SerialiseVersion.Parse(_object["resourceVersion"].Value<string>() );
        }

        /// <summary>
        /// The instance's Upgrade receives the whole JObject as JSON text under the default
        /// settings and returns rewritten JSON. Populate then fills the same instance from that
        /// text, with Context pointing at it so nested converters can see their owner.
        /// </summary>
        public IJSONSerialise UpgradeObject(IJSONSerialise _instance, JObject _object, JsonSerializer _serializer)
        {
            var sModified                   = _instance.Upgrade(JsonConvert.SerializeObject(_object, JSONSerialiseInfo.DefaultSettings));
            var prev                        = _serializer.Context;
            _serializer.Context             = new StreamingContext(StreamingContextStates.Other, _instance);
            TextReader r                    = new StringReader(sModified);
            _serializer.Populate(r, _instance);
            r.Dispose();
            _serializer.Context             = prev;

            return _instance;
        }

        /// <summary>
        /// Type selection runs only when no existing instance is supplied; a supplied instance
        /// skips straight to version handling and is populated in place.
        /// </summary>
        public virtual IJSONSerialise CreateObject(JObject _object, Type _objectType, object _existing, JsonSerializer _serializer)
        {
            if (null == _existing)
            {
                var metaData                = GetTypeMetaDataFromObject(_object);
                if(null == metaData)
                {
                    string name             = "NO TYPENAME STAMP DETECTED";
                    if (_object.ContainsKey("resourceType"))
                    {
                        name                = _object["resourceType"].Value<string>();
                    }
                    Console.WriteLine("Cannot find metadata for object of type: " + name + " going to assume it's " + _objectType.Name);
                    try
                    {
                        // Without metadata, the type the serializer asked for is tried; any
                        // exception is logged and leaves _existing null so the dummy path below
                        // takes over.
                        _existing           = ResourceActivator.CreateInstance(_objectType);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Exception creating instance of: " + name + " - " + e.Message);
                        _existing = null;
                    }
                    if (null == _existing)
                    {
                        Console.WriteLine("Unrecognised Resource Type: " + name + ", Using Dummy Resource instead.");
                        // The dummy keeps the JSON's fields and records the resourceType name, or
                        // the placeholder text, in originalType; it returns here, before any
                        // version check.
                        _existing = new DummyResource();
                        _serializer.Populate(_object.CreateReader(), _existing);
                        ( _existing as DummyResource).originalType = name;
                        return _existing as IJSONSerialise;
                    }
                }
                else
                {
                    string elementStr       = "";
                    if(_object.ContainsKey("elementType"))
                    {
                        elementStr          = _object["elementType"].Value<string>();
                    }

                    if(!string.IsNullOrWhiteSpace(elementStr))
                    {
                        // Element names are resolved in order: the System namespace first, then
                        // registered metadata, then SolbeTec.Resources; one failure aborts the
                        // whole object with a null result.
                        string[] elements   = elementStr.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                        List<Type> types    = new List<Type>();
                        foreach(string elem in elements)
                        {
                            Type t          = Type.GetType("System." + elem);
                            if(null == t)
                            {
                                t           = SerialiseInfo.GetMetaData(elem)?.type;
                            }
                            if (null == t)
                            {
                                t           = Type.GetType("SolbeTec.Resources." + elem);
                                if (null == t)
                                {
                                    MessageIO.ShowError("Cannot find Undo Command Element type: " + elem);
                                    return null;
                                }
                            }
                            types.Add(t);
                        }

                        // Generic element types consume the following entries as their arguments.
                        // For resolved types [G (two parameters), A, B, C], G takes A and B and
                        // yields G<A,B>; the i-- undoes the inner loop's extra step, then C is
                        // added as is. The final arguments are [G<A,B>, C]. Children taken this
                        // way are used as resolved and not expanded further.
                        Type objType        = metaData.type;
                        List<Type> realArgsList = new List<Type>();
                        if(types.Any())
                        {
                            for(int i = 0; i< types.Count; i++)
                            {
                                Type elementType = types[i];
                                if(elementType.IsGenericType)
                                {
                                    Type genType                    = types[i];
                                    List <Type> genericChildren     = new List<Type>();
                                    i++;
                                    for(int end = i + genType.GetGenericArguments().Length; i < end; i++)
                                    {
                                        genericChildren.Add(types[i]);
                                    }

                                    i--;
                                    realArgsList.Add(genType.MakeGenericType(genericChildren.ToArray()));
                                }
                                else
                                {
                                    realArgsList.Add(types[i]);
                                }
                            }
                            objType = metaData.type.MakeGenericType(realArgsList.ToArray());
                        }

                        _existing = ResourceActivator.CreateInstance(objType);
                    }
                    else
                    {
                        // Metadata naming another converter hands the whole object to that
                        // converter's CreateObject, still with a null _existing, so type-specific
                        // creation applies.
                        if(((object)this) != metaData.jsonConverter)
                        {
                            return (metaData.jsonConverter as ConverterBase).CreateObject(_object, _objectType, _existing, _serializer);
                        }
                        _existing   = ResourceActivator.CreateInstance(metaData.type);
                    }
                }
            }
            // An instance that is not IJSONSerialise makes this cast fail, and null is returned
            // without populating.
            IJSONSerialise serialisable = _existing as IJSONSerialise;
            if (null != serialisable)
            {
                serialisable.loadedVersion  = GetVersionFromObject(_object);
                var prev                    = _serializer.Context;
                _serializer.Context         = new StreamingContext(StreamingContextStates.Other, serialisable);

                // This uses the SerialiseVersion-to-string overload, which compares "major.minor"
                // text: loaded 1.2 matches "1.2". A null loadedVersion matches only a null
                // resourceVersion.
                if (serialisable.loadedVersion == serialisable.resourceVersion)
                {
                    _serializer.Populate(_object.CreateReader(), serialisable);
                }
                else
                {
                    // The > operator parses the string and returns false if either side is null,
                    // so a missing or unreadable loaded version takes the ordinary upgrade at the
                    // end.
                    if (serialisable.loadedVersion > serialisable.resourceVersion)
                    {
                        MessageIO.ShowInfo(serialisable.resourceType + " Resource version is newer than supported version in CoreResources: " + serialisable.loadedVersion.ToString() + " > " + serialisable.resourceVersion.ToString() );

                        // Post-upgrade failsafe

                        try
                        {
                            // A newer file is still upgraded; if that throws, the error is shown
                            // and a DummyResource filled from the raw JSON, tagged with the
                            // instance's resourceType, is returned instead.
                            UpgradeObject(serialisable, _object, _serializer);
                        }
                        catch (Exception e)
                        {
                            MessageIO.onShowError(e.Message);
                            _existing = new DummyResource();
                            _serializer.Populate(_object.CreateReader(), _existing);
                            (_existing as DummyResource).originalType = serialisable.resourceType;
                        }

                        _serializer.Context = prev;
                        return _existing as IJSONSerialise;
                    }

                    UpgradeObject(serialisable, _object, _serializer);
                }
                _serializer.Context = prev;
            }

            return serialisable;
        }

        /// <summary>
        /// A JSON null yields null. Otherwise the object is loaded whole so its keys can be
        /// inspected before any instance exists, and _existingValue passes through to let the
        /// serializer fill an existing object.
        /// </summary>
        public override object ReadJson(JsonReader _reader, Type _objectType, object _existingValue, JsonSerializer _serializer)
        {
            if (JsonToken.Null == _reader.TokenType)
            {
                return null;
            }

            JObject jsonObj = JObject.Load(_reader);
            return CreateObject(jsonObj, _objectType, _existingValue, _serializer);
        }
    }
}
