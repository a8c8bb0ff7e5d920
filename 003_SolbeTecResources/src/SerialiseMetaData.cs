using System;
namespace SolbeTec.Resources
{
  ///////////////////////////////////////////////////////////////////////////////////////////////////////
  /// <summary>
  /// A simple data class giving the information needed for the Jsonables
  /// system to serialise an object.
  /// </summary>
  public class SerialiseMetaData
  {
    /// <summary>
    /// Protected so that instances are built only through Create or a subclass, which keeps the
    /// name rule in Create(Type) in one place.
    /// </summary>
    protected SerialiseMetaData(Type _type, string _name)
    {
      type = _type;
      name = _name;
    }

    /// <summary>
    /// The type of the class that will be converted
    /// </summary>
    public Type type { get; protected set; }

    /// <summary>
    /// The string name that will be used in the serialised JSON
    /// </summary>
    public string name { get; protected set; }


    /// <summary>
    /// Create a hash-containable object to denote we want to serialise an object to value type T.
    /// </summary>
    /// <typeparam name="T"> A data struct that will be the output of this object </typeparam>
    /// <param name="_name"> The name that should be saved in the serialised JSON </param>
    public static SerialiseMetaData Create<T>(string _name)
    {
      // The name is taken as given, with no check for null or empty.
      return new SerialiseMetaData(typeof(T), _name);
    }

    /// <summary>
    /// Create a hash-containable object to denote we want to serialise an object to the given type,
    /// named after that type.
    /// </summary>
    /// <param name="_type"> A data type that will be the output of this object </param>
    public static SerialiseMetaData Create(Type _type)
    {
      // In no circumstances should there be a namespace in a type name sent to the backend, ever.
      return new SerialiseMetaData(_type, _type.Name);
    }

    };
}
