/*
 * Holds the state shared by loading contexts: the table serializer, the resource entries, a
 * reversed copy of the global serializer list, and a stack of table entries whose top is the entry
 * being read. The constructor fills in defaults. GetAndRaiseCurrentSlotString names unnamed values
 * from the top entry's slot counter. NeedsObjectTableEntry decides which types are stored as
 * separate table entries rather than inline.
 */
#region usings

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SaveIt;
using SaveIt.TableSerializer;
using SaveIt.TableSerializer.BinaryTableSerializerVersions;
using SaveIt.TypeSerializer;
using SaveIt.TypeSerializer.Unity;
using SaveIt.TypeSerializer.Unity.Component;
using SaveIt.TypeSerializer.Unity.UnityObject;
using Object = System.Object;
using UnityEngine;
using Debug = UnityEngine.Debug;

#endregion

namespace SaveIt
{
    /// <summary>
    ///     Base class for <see cref="LoadContext" />.
    /// </summary>
    public abstract class ContextBase
    {
        /// <summary>
        /// Reversed copy of TypeSerializers, so a first-match search tries the later, more specific
        /// serializers first.
        /// </summary>
        protected List<ITypeSerializer> serializers;

        protected string lastElementName;

        /// <summary>
        /// Nesting depth of load calls; LoadContext logs an exception only at depth 1, so it is
        /// reported once.
        /// </summary>
        protected int contextDepth;

        protected internal ITableSerializer tableSerializer;

        /// <summary>
        /// Types whose instances must be supplied rather than created while loading; LoadContext
        /// also treats their subclasses as deferred.
        /// </summary>
        public static List<Type> DeferredLoadingTypes = new List<Type> {typeof(Component), typeof(AnimationState)};

        /// <summary>
        ///     List of serializers which the service offers by default. Serializers later in the list take precedence
        ///     over earlier ones.
        /// </summary>
        public static List<ITypeSerializer> TypeSerializers = new List<ITypeSerializer>
            {
                new ClassSerializer() ,
                new MonoTypeSerializer() ,
                new PrimitiveSerializer() ,
                new EnumerableSerializer() ,
                new ArraySerializer() ,
                new KeyValuePairSerializer() ,

                new UnityObjectSerializer() ,
                new GameObjectSerializer() ,
                new ComponentSerializer() ,
                new TransformSerializer() ,
                new MaterialSerializer() ,
                new ShaderSerializer() ,
                new ParticleSystemSerializer() ,
                new AudioSourceSerializer() ,
                new AnimationSerializer() ,
                new CameraSerializer() ,
                new SkinnedMeshRendererSerializer() ,
                new MeshSerializer() ,
                new Texture2DSerializer()
        };


        /// <summary>
        /// Static, so the version message is logged once rather than once per context.
        /// </summary>
        private static bool displayedSaveItMessage=false;

        /// <summary>
        ///     Stack of the table entries currently being handled.
        /// </summary>
        internal Stack<TableEntry> objectStack = new Stack<TableEntry>();

        /// <summary>
        ///     Resource entries available to this context.
        /// </summary>
        public ResourceEntry[] ResourceEntries = new ResourceEntry[0];

        public ContextBase(ITableSerializer tableSerializer, ResourceEntry[] resourceEntries)
        {

            if (!displayedSaveItMessage)
            {
                Debug.Log("Using SaveIt Basic version.");
                displayedSaveItMessage = true;
            }


            if (tableSerializer == null)
            {
                tableSerializer = new Smart("default");
            }

            this.tableSerializer = tableSerializer;

            // A context made without entries takes those of the open level's SaveItComponent.
            if (resourceEntries == null)
            {
                // Uses an active SaveItComponent found in the scene; when there is none, the
                // entries end up empty.
                var component = (SaveItComponent) UnityEngine.Object.FindObjectOfType(typeof (SaveItComponent));
                if (component != null)
                    resourceEntries = component.ResourceEntries;
            }

            ResourceEntries = resourceEntries ?? new ResourceEntry[0];

            serializers = new List<ITypeSerializer>(TypeSerializers);
            // Reversing the copy leaves the static list untouched; Texture2DSerializer is now
            // tried first and ClassSerializer last.
            serializers.Reverse();
        }

        /// <summary>
        /// Reads the top entry's slot counter and then raises it, so successive unnamed calls give
        /// "[Slot.0]", "[Slot.1]" and so on. Values must therefore be read in the order they were
        /// written. Needs a non-empty stack, since Peek throws otherwise.
        /// </summary>
        protected string GetAndRaiseCurrentSlotString()
        {
            var parent = objectStack.Peek();
            int curSlot = parent.CurrentSlot;
            parent.CurrentSlot++;
            return String.Format("[Slot.{0}]", curSlot);
        }

        /// <summary>
        ///     Creates the name of the type using <see cref="object.GetType()" />.<see cref="Type.AssemblyQualifiedName" />.
        /// </summary>
        /// <param name="what">the instance</param>
        protected string CreateTypeName<T>(T what)
        {
            // Uses the runtime type, not T, so a derived object passed as its base type is named
            // by the derived type.
            return what == null ? null : CreateTypeName(what.GetType());
        }

        protected string CreateTypeName(Type what)
        {
            return what.AssemblyQualifiedName;
        }

        /// <summary>
        ///     Creates the type using assuming a valid Assembly Qualified name.
        /// </summary>
        protected Type CreateType(string typeName)
        {
            // Returns null when the name can't be resolved.
            return Type.GetType(typeName);
        }

        protected bool NeedsObjectTableEntry(Type type)
        {
            // One-level arrays such as int[] or int[,] stay inline; jagged arrays fall through
            // and, being classes, get their own entry.
            if (type.IsArray && !type.GetElementType().IsArray)
            {
                return false;
            }
            if (Helper.AllowedStructs.Contains(type))
            {
                return false;
            }
            // Non-enum, non-primitive structs, any nested type (even a nested enum) and classes
            // other than string need an entry; primitives, top-level enums and strings do not.
            if ((type.IsValueType && !type.IsEnum && !type.IsPrimitive) || type.MemberType == MemberTypes.NestedType ||
                (type.IsClass && type != typeof(string)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        ///     Logs the element being handled and the object stack for a thrown exception.
        /// </summary>
        internal void LogException(Exception ex)
        {
            // The stack enumerates top first, so Reverse puts the root first and Skip(1) drops it,
            // listing the remaining entries from outermost to innermost as "object (full type
            // name)".
            var result = "Error while handling element '" + lastElementName + "':\n" +
                         String.Join("\n", objectStack.Reverse().Skip(1).Select(
                             obj =>
                             String.Format("{0} ({1})", obj.Object,
                                           obj.Object == null ? "" : obj.Object.GetType().FullName)).ToArray()) +
                         "\n\n";

            Debug.Log(result);
        }
    }
}
