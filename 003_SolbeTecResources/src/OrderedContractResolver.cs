/*
 * A Json.NET contract resolver that renames any resourceType property to a "$"-prefixed type name,
 * forces that property first, and orders the rest by Order and then by name.
 */
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Resources
{
    public class OrderedContractResolver : DefaultContractResolver
    {
        ///See, for example:  http://stackoverflow.com/q/16212435/176877
        protected override IList<JsonProperty> CreateProperties( Type _type, MemberSerialization _memberSerialisation )
        {
            IList<JsonProperty> properties = base.CreateProperties( _type, _memberSerialisation );
            JsonProperty resourceTypeProperty = properties.Where( p => ( p.PropertyName == "resourceType" ) ).FirstOrDefault();
            if ( resourceTypeProperty != null )
            {
                if ( !_type.GenericTypeArguments.Any() )
                {
                    resourceTypeProperty.PropertyName = "$" + _type.Name;
                }
                else
                {
                    // Only a "`1" arity suffix is rewritten, using the first type argument, so
                    // List`1 of Int32 becomes "$List<Int32>".
                    resourceTypeProperty.PropertyName = "$" + _type.Name.Replace( "`1", "<" + _type.GenericTypeArguments[ 0 ].Name + ">" );
                }
                // This large negative Order sorts ahead of properties without an explicit Order,
                // which count as 0.
                resourceTypeProperty.Order = -10538;
            }

            // LINQ's OrderBy is a stable sort, so ordering by name and then by Order leaves
            // properties with equal Order in alphabetical order.
            return ( properties.OrderBy( p => p.PropertyName ).OrderBy( p => p.Order.GetValueOrDefault() ).ToList() );
        }
    };
}
