using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Cyrofen.VstaMarshaler;

namespace VSTA
{
    ///<summary>
    ///  For each type that is exposed by the host application, a one-way mapping (from type to canonical name) should
    ///  occur here. It is important for this mapping to be done only in one place, because it is probable that
    ///  the host provider object will need to translate type names when re-encoding 'foreign' data types.
    ///</summary>

    internal class HostTypeMapProvider : ITypeMapProvider
    {
        /// <summary>
        /// The two dictionaries must stay exact inverses. A new type goes into both, with an
        /// identical string.
        /// </summary>
        Dictionary<Type, string> typeToCanonicalName;
        Dictionary<string, Type> canonicalToTypeName;
        public HostTypeMapProvider()
        {
            typeToCanonicalName = new Dictionary<Type, string>();
            canonicalToTypeName = new Dictionary<string, Type>();

            // Add the foreign to native mappings (top-level).
            canonicalToTypeName.Add("Cyrofen.VstaMarshaler, Cyrofen.VstaMarshaler.IOMAgent", typeof(IOMAgent));
            // Add throws ArgumentException on a duplicate key, so a repeated entry makes the
            // constructor fail.
            canonicalToTypeName.Add("Cyrofen.VstaMarshaler, Cyrofen.VstaMarshaler.OMAgent", typeof(OMAgent));

            // Add the native to foreign mappings (top-level).
            typeToCanonicalName.Add(typeof(IOMAgent), "Cyrofen.VstaMarshaler, Cyrofen.VstaMarshaler.IOMAgent");
            typeToCanonicalName.Add(typeof(OMAgent), "Cyrofen.VstaMarshaler, Cyrofen.VstaMarshaler.OMAgent");
        }

        public virtual string GetCanonicalNameForType(Type type)
        {
            // An unknown type gives null rather than an exception. A null argument makes
            // ContainsKey throw ArgumentNullException.
            if (typeToCanonicalName.ContainsKey(type))
            {
                return typeToCanonicalName[type];
            }

            return null;
        }

        public virtual Type GetTypeForCanonicalName(string canonicalName)
        {
            // An unknown name gives null. The match is exact and case-sensitive.
            if (canonicalToTypeName.ContainsKey(canonicalName))
            {
                return canonicalToTypeName[canonicalName];
            }

            return null;
        }
    }
}
