#region usings

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SaveIt;
using SaveIt.TableSerializer;
using SaveIt.TypeSerializer;
using SaveIt.TypeSerializer.Unity;
using SaveIt.TypeSerializer.Unity.Component;
using SaveIt.TypeSerializer.Unity.UnityObject;
using Object = System.Object;
using UnityEngine;

#endregion

// ReSharper disable once CheckNamespace
namespace SaveIt
{
    /// <summary>
    ///     This class provides methods for loading objects.
    /// </summary>
    /// <example>
    ///     To Load an Int32 simply call it as follows (where 'ld' is a <see cref="LoadContext" />):
    ///     <code>
    /// // With parameter
    /// ld.Load&lt;Int32&gt;(i => intA = i);
    /// // or
    /// intA = ld.Load&lt;Int32&gt;();
    /// </code>
    /// </example>
    public class LoadContext : ContextBase
    {
        /// <summary>
        /// Table entries of the deserialized table.
        /// </summary>
        internal List<TableEntry> objectTable;

        /// <summary>
        /// Gets called after loading.
        /// </summary>
        public Action<object> LoadCompleted;

        public LoadContext(ITableSerializer tableSerializer) : this(tableSerializer, null)
        {
        }

        public LoadContext(ITableSerializer tableSerializer, ResourceEntry[] resourceEntries)
            : base(tableSerializer, resourceEntries)
        {
            var table = this.tableSerializer.Deserialize();
            // Every entry starts with no object. Object is filled as loading goes on and serves as
            // the cache for later references to the same id.
            objectTable = table.Content.Select(entry => new TableEntry(null, entry)).ToList();

            // The first entry is the root and stays at the bottom of the stack. First throws on an
            // empty table.
            objectStack.Push(objectTable.First());
        }

        public static LoadContext FromUnbufferedFile(string path)
        {
            throw new SaveItInvalidOperationException("Not supported in this version.");
        }

        public static LoadContext FromFile(string path)
        {
            return new LoadContext(new File(path), null);
        }

        public static LoadContext FromPlayerPrefs(string name)
        {
            return new LoadContext(new global::SaveIt.TableSerializer.PlayerPrefs(name), null);
        }

        public bool IsDeferredType(Type type)
        {
            return DeferredLoadingTypes.Any(deferredLoadingType => deferredLoadingType.IsAssignableFrom(type))
                   || type.GetCustomAttributes(typeof (DeferredLoadAttribute), true).Length > 0;
        }

        /// <summary>
        ///     Determines whether the data located at the specified key is of a deferred loading type.
        /// </summary>
        /// <param name="name">The key of the member.</param>
        /// <returns>
        ///     <c>true</c> if the data located located at the specified key is of a deferred loading type; otherwise, <c>false</c>.
        /// </returns>
        public bool IsDeferredValue(string name)
        {
            var content = objectStack.Count == 0 ? null : objectStack.Peek();
            // Names are matched exactly, and the first match wins.
            var prop = content.SerializableObject.Properties.FirstOrDefault(p => p.Name == name);

            if (prop == null)
            {
                throw new SaveItInvalidOperationException("Property with name '" + name + "' was not found.");
            }

            // A stored null is never deferred, so callers get it at once.
            if (prop.Value == null)
            {
                return false;
            }

            var type = CreateType(prop.TypeName);
            return IsDeferredType(type);
        }

        public void LoadMember(string memberName)
        {
            // The key format must match the one used when saving. MemberExists builds the same
            // key.
            LoadMember(memberName, "[member:" + memberName + "]");
        }

        public void LoadMember(string memberName, string name)
        {
            var tableEntry = objectStack.Peek();

            if (tableEntry.Object == null)
            {
                throw new SaveItInvalidOperationException(
                    "Unable to load members, you can only call this when deserializing an object.");
            }

            // Fields are tried before properties, and static members are included.
            var field = tableEntry.Object.GetType().GetField(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            if (field != null)
            {
                // tableEntry is captured now, so a deferred setter still targets this object after
                // the stack has moved on.
                Load(name, (object value) => field.SetValue(tableEntry.Object, value));
                return;
            }
            var prop = tableEntry.Object.GetType().GetProperty(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.SetProperty);
            if (prop != null)
            {
                Load(name, (object value) => prop.SetValue(tableEntry.Object, value, null));
                return;
            }
            throw new SaveItInvalidOperationException(memberName + " is not a serializable member");
        }

        /// <summary>
        ///     Load the instance data (for example on an existing instance).
        /// </summary>
        /// <remarks>
        /// There are some types (mostly those with <see cref="UnityEngine.Object"/> as parent), which you can't
        /// create: Instead use <see cref="LoadToInstance{T}(T)"/> to load the values afterwards.
        /// </remarks>
        /// <typeparam name="T">The instance type. It doesn't need to be parent type because it is used as a helper.</typeparam>
        /// <param name="instance">The instance to set it's values.</param>
        public T LoadToInstance<T>(T instance)
        {
            return LoadToInstance(GetAndRaiseCurrentSlotString(), instance);
        }

        public T LoadToInstance<T>(string name, T instance)
        {
            return (T) LoadToInstance(name, (object) instance);
        }

        public object LoadToInstance(string name, object instance)
        {
            lastElementName = name;

            if (instance == null)
            {
                throw new ArgumentNullException("instance");
            }

            // Only values that get a table entry can be filled in place.
            if (!NeedsObjectTableEntry(instance.GetType()))
            {
                throw new SaveItInvalidOperationException(name + " must be a class or struct");
            }

            var content = objectStack.Count == 0 ? null : objectStack.Peek();
            var prop = content.SerializableObject.Properties.FirstOrDefault(p => p.Name == name);

            if (prop == null)
            {
                throw new SaveItInvalidOperationException("Property with name '" + name + "' was not found.");
            }

            if (prop.Value == null)
            {
                FireLoadCompleted(null);
                return null;
            }

            // For table-entry types the stored value is the entry's Int32 id.
            return Load((Int32)prop.Value, instance);
        }

        /// <summary>
        ///     Loads the next slot and passes the result to <paramref name="onLoaded"/>, <c>null</c> if NULL was stored.
        /// </summary>
        /// <param name="onLoaded">method being called after the member data has been loaded.</param>
        public void Load(Action<object> onLoaded)
        {
            Load(GetAndRaiseCurrentSlotString(), onLoaded);
        }

        public void Load(string name, Action<object> onLoaded)
        {
            // Deferred values reach onLoaded only once their instance is set, which may be after
            // this returns. Other values are delivered synchronously.
            if (IsDeferredValue(name))
            {
                WaitForLoad(name, onLoaded);
            }
            else
            {
                var loaded = Load(name);
                onLoaded(loaded);
            }
        }

        public void Load<T>(Action<T> onLoaded)
        {
            Load(GetAndRaiseCurrentSlotString(), onLoaded);
        }

        /// <summary>
        ///     Loads the entry with the given <paramref name="name"/> and passes the result to <paramref name="onLoaded"/>, <c>null</c> if NULL was stored.
        /// </summary>
        /// <typeparam name="T">the type</typeparam>
        /// <param name="onLoaded">method being called after the member data has been loaded.</param>
        public void Load<T>(string name, Action<T> onLoaded)
        {
            if (IsDeferredValue(name))
            {
                WaitForLoad(name, onLoaded);
            }
            else
            {
                var loaded = Load<T>(name);
                onLoaded(loaded);
            }
        }

        /// <summary>
        ///     Loads the class from the current stream, returns <c>null</c> if NULL was stored.
        /// </summary>
        public object Load()
        {
            return Load(GetAndRaiseCurrentSlotString());
        }

        /// <summary>
        ///     Loads the class from the current stream, returns <c>null</c> if NULL was stored.
        /// </summary>
        /// <typeparam name="T">the type</typeparam>
        public T Load<T>()
        {
            return Load<T>(GetAndRaiseCurrentSlotString());
        }

        /// <summary>
        ///     Loads the class from the current stream (optionally use the <paramref name="name" /> parameter) , returns
        ///     <c>null</c> if NULL was stored.
        /// </summary>
        /// <param name="name">optional entry name</param>
        public object Load(string name)
        {
            // The depth counter lets only the outermost Load log the failure, so nested loads
            // don't log the same exception repeatedly. throw; keeps the original stack trace.
            contextDepth++;
            try
            {
                lastElementName = name;
                var content = objectStack.Count == 0 ? null : objectStack.Peek();

                Property prop = content.SerializableObject.Properties.FirstOrDefault(p => p.Name == name);

                if (prop == null)
                {
                    throw new SaveItInvalidOperationException("Property with name '" + name + "' was not found.");
                }

                if (prop.Value == null)
                {
                    FireLoadCompleted(null);
                    return null;
                }

                var buildType = CreateType(prop.TypeName);

                if (NeedsObjectTableEntry(buildType))
                {
                    return LoadReferencableObject(prop);
                }
                return LoadValueObject(prop);
            }
            catch (Exception exc)
            {
                if (contextDepth == 1)
                {
                    LogException(exc);
                }
                throw;
            }
            finally
            {
                contextDepth--;
            }
        }

        /// <summary>
        ///     Loads the class from the current stream (optionally use the <paramref name="name" /> parameter) , returns
        ///     <c>null</c> if NULL was stored.
        /// </summary>
        /// <typeparam name="T">the type</typeparam>
        /// <param name="name">optional entry name</param>
        public T Load<T>(string name)
        {
            return (T) Load(name);
        }

        /// <summary>
        ///     Waits for the object to load.
        /// </summary>
        /// <param name="name">optional entry name</param>
        public void WaitForLoad<T>(string name, Action<T> onLoaded)
        {
            // The cast happens at delivery, so a wrong T fails inside the callback rather than
            // here.
            Action<object> onLoadedObject = (value) => onLoaded((T) value);
            WaitForLoad(name, onLoadedObject);
        }

        /// <summary>
        ///     Waits for the object to load.
        /// </summary>
        /// <param name="name">optional entry name</param>
        public void WaitForLoad(string name, Action<object> onLoaded)
        {
            lastElementName = name;
            var content = objectStack.Peek();
            var prop = content.SerializableObject.Properties.FirstOrDefault(p => p.Name == name);

            if (prop == null)
            {
                throw new SaveItInvalidOperationException("Property with name '" + name + "' was not found.");
            }

            if (prop.Value == null)
            {
                onLoaded(null);
                FireLoadCompleted(null);
                return;
            }

            Int32 index = (Int32)prop.Value;
            WaitForLoad(index, onLoaded);
        }

        /// <summary>
        /// Returns whether this name exists.
        /// </summary>
        /// <param name="name">Name to check.</param>
        public bool Exists(string name)
        {
            var content = objectStack.Count == 0 ? null : objectStack.Peek();
            var prop = content.SerializableObject.Properties.FirstOrDefault(p => p.Name == name);
            if (prop == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        ///     Raises <see cref="LoadCompleted" /> when only the root entry is left on the object stack.
        /// </summary>
        /// <param name="what">the loaded object</param>
        private void FireLoadCompleted(Object what)
        {
            // Fires only when the root alone is on the stack, meaning a top-level load has
            // finished. Loads nested inside a serializer don't raise it.
            if (objectStack.Count == 1)
            {
                if (LoadCompleted != null)
                    LoadCompleted(what);
            }
        }

        private void WaitForLoad(Int32 index, Action<object> onLoaded)
        {
            // First throws InvalidOperationException if no entry has this id.
            var target = objectTable.First(entry => entry.SerializableObject.Id == index);

            if (target.Object != null)
            {
                onLoaded(target.Object);
                FireLoadCompleted(target.Object);
                return;
            }

            // Runs when the CurrentInstance setter assigns this entry's object. Several waiters
            // are chained through +=.
            target.OnLoaded += () =>
                {
                    onLoaded(target.Object);
                    FireLoadCompleted(target.Object);
                };
        }

        /// <summary>
        ///     Loads the value.
        /// </summary>
        private Object LoadValueObject(Property property)
        {
            var propertyType = property.TypeName == null ? null : CreateType(property.TypeName);

            // Arrays with referenced elements are stored as arrays of table ids, with -1 for null.
            // They are rebuilt with the same dimensions and the real element type.
            if (propertyType != null && propertyType.IsArray)
            {
                var elementType = propertyType.GetElementType();
                if (NeedsObjectTableEntry(elementType))
                {
                    //reference array
                    if (property.Value == null)
                    {
                        FireLoadCompleted(null);
                        return null;
                    }

                    var arr = (Array) property.Value;
                    var dimensions = new List<Int32>();
                    for (int i = 0; i < arr.Rank; i++)
                    {
                        dimensions.Add(arr.GetLength(i));
                    }
                    var subarray = Array.CreateInstance(elementType, dimensions.ToArray());

                    ConvertReferenceArray(arr, subarray, 0, new List<int>());

                    return subarray;
                }
            }

            return property.Value;
        }

        internal void ConvertReferenceArray(Array source, Array destination, int rank, List<int> indicies)
        {
            for (int i = 0; i < source.GetLength(rank); i++)
            {
                // Copied for each element because the deferred lambda captures tmp, and every
                // callback needs its own index.
                var tmp = new System.Collections.Generic.List<int>(indicies);
                tmp.Add(i);
                if (rank < source.Rank - 1)
                {
                    ConvertReferenceArray(source, destination, rank + 1, tmp);
                }
                else
                {
                    var index = (Int32) source.GetValue(tmp.ToArray());

                    if (index != -1)
                    {
                        // Deferred elements stay null until their instance is set.
                        if (IsDeferredType(destination.GetType().GetElementType()))
                        {
                            WaitForLoad(index, value => destination.SetValue(value, tmp.ToArray()));
                        }
                        else
                        {
                            var loaded = Load(index);
                            destination.SetValue(loaded, tmp.ToArray());
                        }
                    }
                    else
                    {
                        destination.SetValue(null, tmp.ToArray());
                    }
                }
            }
        }

        private Object LoadReferencableObject(Property property)
        {
            if (property.Value == null)
            {
                FireLoadCompleted(null);
                return null;
            }

            return Load((Int32) property.Value);
        }

        private object Load(Int32 index)
        {
            return Load(index, null);
        }

        protected virtual object Load(Int32 index, object instance)
        {
            // A negative id stands for a stored null reference.
            if (index < 0)
            {
                FireLoadCompleted(null);
                return null;
            }

            var target = objectTable.First(entry => entry.SerializableObject.Id == index);
            return LoadTableEntry(target, instance);
        }

        private object LoadTableEntry(TableEntry target, object instance)
        {
            // An entry loaded earlier returns the same instance, so an object referenced twice is
            // built once.
            if (target.Object != null)
            {
                FireLoadCompleted(target.Object);
                return target.Object;
            }

            var type = CreateType(target.SerializableObject.TypeName);

            // Pushed so the serializer's Load calls read this entry's properties and slots. The
            // finally pops it even on failure, keeping the stack balanced.
            objectStack.Push(target);
            try
            {
                if (instance != null)
                {
                    // Going through the setter also runs any OnLoaded callbacks waiting on this
                    // entry.
                    CurrentInstance = instance;
                }
                if (CurrentInstance == null && IsDeferredType(type))
                {
                    throw new SaveItInvalidOperationException(type.FullName + " has been marked as deferred loading type, you need to create the instance manually and then use the Fill or WaitForLoad methods.");
                }

                // If no serializer accepts the type, nothing is built and the result is whatever
                // Object already holds.
                var ser = serializers.FirstOrDefault(s => s.IsUsable(type));
                if (ser != null)
                {
                    ser.Deserialize(type, this);
                }
            }
            finally
            {
                objectStack.Pop();
            }

            FireLoadCompleted(target.Object);
            return target.Object;
        }

        /// <summary>
        /// Gets or sets the current instance (which is the latest item of <see cref="ContextBase.objectStack"/> to the given instance -see remarks-).
        /// </summary>
        /// <value>The current instance.</value>
        /// <remarks>
        /// You can use this, if you are sure the instance has to be this one. Use it mostly in class overloads (for example to hook up a special class).
        /// 
        /// The current instance can be set only once.
        /// </remarks>
        /// <exception cref="SaveItInvalidOperationException"></exception>
        public object CurrentInstance
        {
            get
            {
                var current = objectStack.Count == 0 ? null : objectStack.Peek();
                if (current == null)
                {
                    return null;
                }
                return current.Object;
            }
            set
            {
                var current = objectStack.Count == 0 ? null : objectStack.Peek();
                if (current == null)
                {
                    throw new SaveItInvalidOperationException("Unable to set instance.");
                }
                // The root entry never receives an instance.
                if (current == objectTable.First())
                {
                    throw new SaveItInvalidOperationException("Unable to set instance.");
                }
                // Set-once: assigning a second time throws.
                if (current.Object != null)
                {
                    throw new SaveItInvalidOperationException("Unable to set instance. Instance was already set.");
                }

                current.Object = value;
                if (current.OnLoaded != null)
                {
                    current.OnLoaded();
                }
            }
        }

        /// <summary>
        /// Runs the Load method on the current instance.
        /// </summary>
        /// <returns><c>false</c> if there is no current instance or it has no Load method.</returns>
        public bool RunObjectLoadMethod()
        {
            if(CurrentInstance == null)
            {
                return false;
            }
            // Matches only a Load(LoadContext, ref bool) signature.
            var m = CurrentInstance.GetType().GetMethod("Load", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.InvokeMethod, null, new Type[] { typeof(LoadContext), typeof(bool).MakeByRefType() }, null);
            if (m != null)
            {
                try
                {
                    bool res = true;
                    Object[] parameters = new Object[] { this, res };
                    m.Invoke(CurrentInstance, parameters);
                    // Invoke writes the ref argument back into the parameters array. The result is
                    // inverted: it returns true only when the method cleared the flag.
                    res = (bool)parameters[1];
                    return !(res);
                }
                catch (TargetInvocationException ex)
                {
                    // Unwraps the exception so callers see the Load method's own exception.
                    throw ex.InnerException;
                }
            }
            else
            {
                return false;
            }
        }

        public bool MemberExists(string memberName)
        {
            return Exists("[member:" + memberName + "]");
        }
    }
}
