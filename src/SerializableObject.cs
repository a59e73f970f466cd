/*
 * SerializableObject is one row of a saved table, with an id, a type name, named properties and
 * the ids of rows that refer to it. TableEntry pairs such a row with the live object it describes
 * while saving.
 */
using System;
using System.Collections.Generic;

namespace SaveIt
{
    [Serializable]
    public class SerializableObject
    {
        public int Id;
        public string TypeName;
        public List<Property> Properties = new List<Property>();
        /// <summary>
        /// Ids of rows whose property points at this row; SaveContext deletes the row once this
        /// list empties.
        /// </summary>
        public List<int> ReferencedBy = new List<int>();

        public SerializableObject()
        {
        }

        public SerializableObject(string typeName, int id)
        {
            Id = id;
            TypeName = typeName;
        }
    }

    class TableEntry
    {
        public object Object;
        public SerializableObject SerializableObject;
        [NonSerialized]
        public Action OnLoaded;
        [NonSerialized]
        public int CurrentSlot;

        public TableEntry(object obj, SerializableObject ser)
        {
            Object = obj;
            SerializableObject = ser;
        }
    }
}
