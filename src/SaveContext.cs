using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

using UnityEngine;
using Object=UnityEngine.Object;

namespace SaveIt
{
    /// <summary>
    /// A class that holds and manages all the information needed to serialize complex structures into SaveIt tables.
    /// </summary>
    public class SaveContext : ContextBase
    {
        /// <summary>
        /// Gets a value whether references in the object table can be overwritten.
        /// </summary>
        protected bool allowReferenceOverwrite = false;
        /// <summary>
        /// Every entry written by this context, in insertion order. Ids are unique within the list,
        /// and the root entry with id 0 is added first.
        /// </summary>
        internal List<TableEntry> objectTable = new List<TableEntry>();

        /// <summary>
        /// Initializes a new instance of the SaveContext class.
        /// </summary>
        /// <param name="tableSerializer">The ITableSerializer to use to serialize the object tables with.</param>
        public SaveContext(ITableSerializer tableSerializer) : this(tableSerializer, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the SaveContext class.
        /// </summary>
        /// <param name="tableSerializer">The ITableSerializer to use to serialize the object tables with.</param>
        /// <param name="resourceEntries">The list of resource entries to check before trying to serialize any object.</param>
        public SaveContext(ITableSerializer tableSerializer, ResourceEntry[] resourceEntries) : base(tableSerializer, resourceEntries)
        {
            // The root entry has no object. Top-level Save calls store their properties on it, and
            // it stays at the bottom of the object stack so Peek always finds a target.
            var rootEntry = new TableEntry(null, new SerializableObject());
            objectTable.Add(rootEntry);
            objectStack.Push(rootEntry);
        }

        /// <summary>
        /// Gets the serializable object table.
        /// </summary>
        private SerializableTable SerializableTable
        {
            get
            {
                // Rebuilt on every access, in the current list order. An entry replaced in
                // SaveReferencableObject keeps its id but moves to the end.
                return new SerializableTable { Content = objectTable.Select((TableEntry entry) => { return entry.SerializableObject; }).ToArray() };
            }
        }

        /// <summary>
        /// Creates a new unbuffered save context that serializes into a file.
        /// </summary>
        /// <param name="path">The path to the file to serialize into.</param>
        /// <returns>A new save context.</returns>
        public static SaveContext ToUnbufferedFile(string path)
        {
            throw new SaveItInvalidOperationException("Not supported in this version.");
        }

        /// <summary>
        /// Creates a new save context that serializes into a file.
        /// </summary>
        /// <param name="path">The path to the file to serialize into.</param>
        /// <returns>A new save context.</returns>
        public static SaveContext ToFile(string path)
        {
            return new SaveContext(new TableSerializer.File(path));
        }

        /// <summary>
        /// Creates a new save context that serializes into PlayerPrefs.
        /// </summary>
        /// <param name="name">The name of the object tree.</param>
        /// <returns>A new save context.</returns>
        public static SaveContext ToPlayerPrefs(string name)
        {
            return new SaveContext(new TableSerializer.PlayerPrefs(name));
        }

        /// <summary>
        /// Saves the specified member into a SaveIt table using the member as name parameter.
        /// </summary>
        /// <param name="memberName">The name of the member.</param>
        public void SaveMember(string memberName)
        {
            SaveMember(memberName, null);
        }

        /// <summary>
        /// Saves the specified member into the given context using the given name.
        /// </summary>
        /// <param name="memberName">The name of the member to save.</param>
        /// <param name="name">The name to use to store the value.</param>
        public void SaveMember(string memberName, string name)
        {
            // Default storage name, e.g. member "health" is stored as "[member:health]".
            if (name == null)
                name = "[member:" + memberName + "]";

            // Members are read from the object on top of the stack, i.e. the one being serialized.
            // The root entry has no object, so calling this outside a type serializer throws.
            TableEntry entry = objectStack.Peek();
            if (entry.Object == null)
                throw new SaveItInvalidOperationException("Unable to save members, you can only call this when serializing an object.");

            // Fields are tried before properties, so when both carry the name the field wins.
            // Static members are found as well and saved like instance ones.
            FieldInfo fieldInfo = entry.Object.GetType().GetField(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            if (fieldInfo != null)
            {
                Save(fieldInfo.GetValue(entry.Object), name);
                return;
            }

            PropertyInfo propertyInfo = entry.Object.GetType().GetProperty(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.SetProperty);
            if (propertyInfo != null)
            {
                Save(propertyInfo.GetValue(entry.Object, null), name);
                return;
            }

            throw new SaveItInvalidOperationException(memberName + " is not a serializable member");
        }

        /// <summary>
        /// Saves the given object into the save context.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="what">The actual object instance.</param>
        public void Save<T>(T what)
        {
            Save(what, null);
        }

        /// <summary>
        /// Saves the given object into the save context.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="what">The actual object instance.</param>
        /// <param name="name">The name to store it with.</param>
        public virtual void Save<T>(T what, string name)
        {
            // Counts nested Save calls, so an exception is logged once at the outermost call and
            // still propagates to the caller.
            contextDepth++;

            try
            {
                // Unnamed values take the next slot name of the current entry, so the order of
                // unnamed Save calls must match the order of loading.
                if (name == null)
                    name = GetAndRaiseCurrentSlotString();

                TableEntry tableEntry = (objectStack.Count == 0 ? null : objectStack.Peek());

                // Values that need a table entry are written once and referenced by id. The
                // owner's id goes into ReferencedBy so the entry can be deleted when its last
                // reference goes. Null and all other values are stored inline.
                if (!IsNull(what) && NeedsObjectTableEntry(what.GetType()))
                {
                    int id = SaveReferencableObject(what, name, tableEntry);
                    objectTable.First((TableEntry entry) => { return entry.SerializableObject.Id == id; }).SerializableObject.ReferencedBy.Add(tableEntry.SerializableObject.Id);
                }
                else
                    SaveValueObject(what, name, tableEntry);
            }
            catch (Exception e)
            {
                if (contextDepth == 1)
                    LogException(e);

                throw;
            }
            finally
            {
                contextDepth--;
            }
        }

        /// <summary>
        /// Checks whether the object is null, handles the special case of UnityEngine.Objects correctly.
        /// </summary>
        /// <typeparam name="T">Type of the object.</typeparam>
        /// <param name="what">The actual object to check.</param>
        /// <returns><c>true</c> if the given object is null, otherwise <c>false</c>.</returns>
        protected static bool IsNull<T>(T what)
        {
            // UnityEngine.Object overloads ==. A destroyed Unity object is still a live reference
            // but equals null through the Object cast, so it is saved as null.
            if (what == null)
                return true;

            if (what is Object && (what as Object) == null)
                return true;

            return false;
        }

        internal virtual void SaveValueObject<T>(T what, string name, TableEntry tableEntry)
        {
            lastElementName = name;
            string typeName = CreateTypeName(what);

            if (!IsNull(what))
            {
                //  handles arrays of references correctly
                if (what is Array)
                {
                    Array whatArray = what as Array;
                    Type elementsType = what.GetType().GetElementType();
                    SaveArray(what, name, tableEntry, typeName, whatArray, elementsType);
                    return;
                }

                UpdateTableEntry(tableEntry, new Property(name, what, typeName));
            }
            else
            {
                UpdateTableEntry(tableEntry, new Property(name, null, null));
            }
        }

        private void SaveArray<T>(T what, string name, TableEntry tableEntry, string typeName, Array values, Type elementType)
        {
            lastElementName = name;

            if (NeedsObjectTableEntry(elementType))
            {
                // The id array has the same shape as the source, e.g. a 2x3 array of references
                // becomes a 2x3 int array, with -1 for null elements.
                List<int> dimensions = new List<int>();
                for (int i = 0; i < values.Rank; i++)
                    dimensions.Add(values.GetLength(i));

                Array referenceArray = Array.CreateInstance(typeof(int), dimensions.ToArray());
                ConvertReferenceArray(values, referenceArray, 0, new List<int>(), tableEntry);

                UpdateTableEntry(tableEntry, new Property(name, referenceArray, typeName));
            }
            else
            {
                UpdateTableEntry(tableEntry, new Property(name, what, typeName));
            }
        }

        /// <summary>
        /// Visits every index combination depth first, one rank per recursion level; indicies holds
        /// the fixed outer indices. Elements get their own entries but no property, and the array's
        /// owner is recorded as their referrer.
        /// </summary>
        internal void ConvertReferenceArray(Array source, Array destination, int rank, List<int> indicies, TableEntry tableEntry)
        {
            for (int i = 0; i < source.GetLength(rank); i++)
            {

                List<int> indicies2 = new List<int>(indicies);
                indicies2.Add(i);

                if (rank < source.Rank - 1)
                {
                    ConvertReferenceArray(source, destination, rank + 1, indicies2, tableEntry);
                    continue;
                }

                object value = source.GetValue(indicies2.ToArray());
                // -1 marks a null element. New ids are always above the root's 0, so -1 cannot
                // collide with a real id.
                int id = -1;
                if (!IsNull(value))
                {
                    id = SaveReferencableObject(value, null, null);

                    objectTable.First((TableEntry entry) => { return (entry.SerializableObject.Id == id); }).SerializableObject.ReferencedBy.Add(tableEntry.SerializableObject.Id);
                }

                destination.SetValue(id, indicies2.ToArray());
            }
        }

        /// <summary>
        /// Returns the id of what. A previously saved instance, found by reference identity, is
        /// reused, so shared and cyclic references are written only once.
        /// </summary>
        internal virtual int SaveReferencableObject<T>(T what, string name, TableEntry tableEntry)
        {
            lastElementName = name;
            string typeName = CreateTypeName(what.GetType());

            TableEntry existingTableEntry = null;
            for (int i = 0; i < objectTable.Count; i++)
            {
                // The object cast forces reference comparison instead of any overloaded ==.
                if (objectTable[i].Object == (object)what)
                {
                    existingTableEntry = objectTable[i];
                    break;
                }
            }

            TableEntry newTableEntry = null;
            if (existingTableEntry == null)
            {
                string typeName2 = CreateTypeName(what);
                // The new id is one above the highest id in the table, e.g. ids 0, 1 and 4 give 5.
                SerializableObject serializableObject = new SerializableObject(typeName2, objectTable.Max((TableEntry entry) => { return entry.SerializableObject.Id; }) + 1);
                newTableEntry = new TableEntry(what, serializableObject);
                // The entry is added and pushed before its content is serialized, so a cycle back
                // to this object finds it and stores only its id instead of recursing.
                objectTable.Add(newTableEntry);

                // The first serializer that accepts the type is used, so their order matters.
                // First throws when none accepts it.
                ITypeSerializer serializer = serializers.First((ITypeSerializer serializer2) => { return serializer2.IsUsable(what.GetType()); });
                objectStack.Push(newTableEntry);
                serializer.Serialize(what, this);
                objectStack.Pop();
            }
            else
            {
                // Not re-serialized while the entry is still on the stack, i.e. while it is itself
                // being written, which would loop. The replacement keeps the old id and referrers
                // so existing references stay valid.
                if (allowReferenceOverwrite && !objectStack.Contains(existingTableEntry))
                {
                    SerializableObject serializableObject2 = new SerializableObject(CreateTypeName(what), existingTableEntry.SerializableObject.Id);
                    serializableObject2.ReferencedBy = existingTableEntry.SerializableObject.ReferencedBy;
                    newTableEntry = new TableEntry(what, serializableObject2);
                    objectTable.Remove(existingTableEntry);
                    objectTable.Add(newTableEntry);

                    ITypeSerializer serializer = serializers.First((ITypeSerializer serializer2) => { return serializer2.IsUsable(what.GetType()); });
                    objectStack.Push(newTableEntry);
                    serializer.Serialize(what, this);
                    objectStack.Pop();
                }
            }

            // A replaced entry carries the same id as the old one, so both branches give the same
            // number.
            int id = existingTableEntry == null ? newTableEntry.SerializableObject.Id : existingTableEntry.SerializableObject.Id;
            // Array elements pass no entry; their ids go into the int array instead of a property.
            if (tableEntry != null)
                UpdateTableEntry(tableEntry, new Property(name, id, typeName));

            return id;
        }

        /// <summary>
        /// Property names are unique per entry; writing a name again replaces the previous value.
        /// </summary>
        private void UpdateTableEntry(TableEntry tableEntry, Property newProperty)
        {
            // handle existing property
            Property oldProperty = tableEntry.SerializableObject.Properties.FirstOrDefault(prop => prop.Name == newProperty.Name);
            if (oldProperty != null)
                RemoveProperty(tableEntry, oldProperty, newProperty);

            tableEntry.SerializableObject.Properties.Add(newProperty);

            OnUpdateOrCreateTableEntry(tableEntry);
        }

        /// <summary>
        /// If the removed property held a reference, the owner leaves the target's ReferencedBy,
        /// and an unreferenced target is deleted.
        /// </summary>
        internal void RemoveProperty(TableEntry tableEntry, Property oldProperty, Property newProperty)
        {
            tableEntry.SerializableObject.Properties.Remove(oldProperty);

            // check if old property was an object reference type
            if (!string.IsNullOrEmpty(oldProperty.TypeName))
            {
                Type oldType = CreateType(oldProperty.TypeName);

                if (NeedsObjectTableEntry(oldType))
                {
                    TableEntry oldTableEntry = objectTable.First((TableEntry entry) => { return (entry.SerializableObject.Id == (int)oldProperty.Value); });
                    oldTableEntry.SerializableObject.ReferencedBy.Remove(tableEntry.SerializableObject.Id);

                    // only delete an object when the property hasn't been set to the same object again
                    if (oldTableEntry.SerializableObject.ReferencedBy.Count == 0)
                    {
                        // newProperty is null when called during deletion. A target set to the
                        // same id again is kept; a null or plain new value drops it.
                        if (newProperty == null || newProperty.TypeName != oldProperty.TypeName || !oldProperty.Value.Equals(newProperty.Value))
                            OnDeleteTableEntry(oldTableEntry);
                    }
                }
            }
        }

        /// <summary>
        /// The entry is removed first, then every reference it holds is released, which can cascade
        /// to objects reachable only through it.
        /// </summary>
        internal virtual void OnDeleteTableEntry(TableEntry tableEntry)
        {
            objectTable.Remove(tableEntry);

            // ToList copies the list, because RemoveProperty changes Properties during the loop.
            foreach (Property entryProperty in tableEntry.SerializableObject.Properties.ToList())
            {
                RemoveProperty(tableEntry, entryProperty, null);
            }
        }

        /// <summary>
        /// Hook for derived contexts, called after every property write.
        /// </summary>
        internal virtual void OnUpdateOrCreateTableEntry(TableEntry tableEntry)
        {
        }

        /// <summary>
        /// Seriaizes the contents of the save context.
        /// </summary>
        public virtual void Flush()
        {
            // Nothing reaches the table serializer before this call; the whole table is written at
            // once.
            tableSerializer.Serialize(SerializableTable);
        }

        /// <summary>
        /// Runs the 'Save' method of the current object at the top of the object stack, if it has one.
        /// </summary>
        /// <returns><c>true</c> if the called method has handled the saving itself, otherwise <c>false</c>.</returns>
        public bool RunObjectSaveMethod()
        {
            TableEntry entry = objectStack.Peek();
            if (entry == null || entry.Object == null)
                return false;

            // Only an instance method with the exact signature Save(SaveContext, ref bool) is
            // found.
            MethodInfo method = entry.Object.GetType().GetMethod("Save", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, new[] { typeof(SaveContext), typeof(bool).MakeByRefType() }, null);
            if (method != null)
            {
                try
                {
                    bool do_default = true;
                    // A ref argument passes through the parameters array. Invoke writes the
                    // callee's value back into that array, so it has to be read from
                    // parameters[1].
                    object[] parameters = new object[] { this, do_default };
                    method.Invoke(entry.Object, parameters);
                    do_default = (bool)parameters[1];
                    // True only when the method set the flag to false, meaning default
                    // serialization is to be skipped.
                    return !do_default;
                }
                catch (TargetInvocationException e)
                {
                    // Rethrows the method's own exception instead of the reflection wrapper.
                    throw e.InnerException;
                }
            }

            return false;
        }
    }
}
