/*
 * A named value with its type name, one element of a table object's Properties, matched by Name
 * when loading.
 */
#region usings

using System;

#endregion

namespace SaveIt
{
    [Serializable]
    public class Property : Object
    {
        public string Name;
        /// <summary>
        /// Holds the value itself or, for table-stored objects, the Int32 id of their table entry;
        /// null means null was stored.
        /// </summary>
        public Object Value;
        public string TypeName;


        public Property()
        {
        }


        public Property(string name, Object value, string typeName)
        {
            Name = name;
            Value = value;
            TypeName = typeName;
        }

        public override String ToString()
        {
            return String.Format("'{0}': {1} ({2})", Name, Value, TypeName);
        }
    }
}
