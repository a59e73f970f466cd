/*
 * Saves an object member by member through reflection. It restores the object by creating or
 * reusing the current instance and assigning each member whose key was saved. GetFields and
 * GetProperties pick the members. Two lists remove names from that set:
 * forbiddenAutoSerializeMemberNames, which subclass constructors fill, and an optional per-call
 * list passed to SerializeMembers and DeserializeMembers. Loaded values arrive through callbacks,
 * so assignment happens inside them.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SaveIt.TypeSerializer {
    public class ClassSerializer : ITypeSerializer {
        /// <summary>
        /// Names this serializer leaves out whatever the object is; both GetFields and
        /// GetProperties consult this list.
        /// </summary>
        protected List<string> forbiddenAutoSerializeMemberNames = new List<string>();

        #region ITypeSerializer implementation

        /// <summary>
        /// Accepts every type.
        /// </summary>
        public virtual bool IsUsable(Type type) {
            return true;
        }

        public virtual void Serialize(object what, SaveContext context) {
            // When RunObjectSaveMethod returns true, no members are saved here.
            if(context.RunObjectSaveMethod()) return;

            SerializeMembers( what, context );
        }

        protected void SerializeMembers(object what, SaveContext context, IEnumerable<string> forbiddenMemberNames = null) {
            foreach(FieldInfo field in GetFields(what.GetType()))
            {
                if(forbiddenMemberNames == null || !forbiddenMemberNames.Contains(field.Name)) {
                    // A field named speed is stored under "member:speed", and loading looks for
                    // the same key.
                    string propertyKeyName = "member:"+field.Name;
                    var value = field.GetValue(what);
                    context.Save( value, propertyKeyName );
                }
            }
            foreach(PropertyInfo property in GetProperties(what.GetType()))
            {
                if(forbiddenMemberNames == null || !forbiddenMemberNames.Contains(property.Name)) {
                    string propertyKeyName = "member:"+property.Name;
                    var value = property.GetValue(what, null);
                    context.Save( value, propertyKeyName );
                }
            }
        }

        public virtual void Deserialize( Type type, LoadContext context ) {
            // An instance already set on the context is filled in place; otherwise a new one is
            // made with the parameterless constructor.
            object instance = context.CurrentInstance;
            if (context.CurrentInstance == null) {
                instance = Activator.CreateInstance( type );
                context.CurrentInstance = instance;
            }

            // This runs after the instance exists, so a true result leaves a created but unfilled
            // instance as the current one.
            if(context.RunObjectLoadMethod()) return;

            DeserializeMembers( instance, context );
        }

        protected void DeserializeMembers(object instance, LoadContext context, IEnumerable<string> forbiddenMemberNames = null) {
            foreach(FieldInfo field in GetFields(instance.GetType()))
            {
                if(forbiddenMemberNames == null || !forbiddenMemberNames.Contains(field.Name)) {
                    // Copied per iteration so that each callback sets its own field, even if it
                    // runs after the loop has moved on.
                    var fieldTmp = field;
                    string propertyKeyName = "member:"+fieldTmp.Name;

                    // Members with no saved key are skipped and keep whatever value the instance
                    // already has.
                    if (context.Exists( propertyKeyName )) //Check for valid keys
                        context.Load(propertyKeyName, delegate(object value) {
                            try {
                                fieldTmp.SetValue(instance, value);
                            } catch {
                                Debug.LogError(instance.GetType().Name+": "+propertyKeyName+" : "+instance);   
                            }
                        });
                }
            }
            foreach(PropertyInfo property in GetProperties(instance.GetType()))
            {
                if(forbiddenMemberNames == null || !forbiddenMemberNames.Contains(property.Name)) {
                    var propertyTmp = property;
                    string propertyKeyName = "member:"+propertyTmp.Name;

                    if( context.Exists(propertyKeyName) ) //Check for valid keys
                        context.Load(propertyKeyName, delegate(object value) {
                            try {
                                propertyTmp.SetValue(instance, value, null);
                            } catch {
                                Debug.LogError(instance.GetType().Name+": "+propertyKeyName+" : "+instance);   
                            }
                        });
                }
            }
        }
        #endregion

        #region Autoserialize-members
        /// <summary>
        /// Public instance properties that can be both read and written, take no index, and carry
        /// neither NonSerialized nor Obsolete, including through inheritance.
        /// </summary>
        public IEnumerable<PropertyInfo> GetProperties(Type type) {
            IEnumerable<PropertyInfo> autoSerializeProperties = type.GetProperties(  BindingFlags.Public | BindingFlags.Instance | 
                                                                                     BindingFlags.GetProperty | BindingFlags.SetProperty)
                                                                    .Where(property => 
                                                                           property.GetCustomAttributes(typeof(NonSerializedAttribute), true).Length == 0 &&
                                                                           property.GetCustomAttributes(typeof(ObsoleteAttribute), true).Length == 0 &&
                                                                           !forbiddenAutoSerializeMemberNames.Contains(property.Name) 
                                                                           && property.CanRead && property.CanWrite 
                                                                           && property.GetIndexParameters().Length == 0);
            return autoSerializeProperties;
        }

        /// <summary>
        /// Instance fields that are public or marked SerializeField, excluding those flagged
        /// IsNotSerialized, those marked Obsolete and those named in
        /// forbiddenAutoSerializeMemberNames.
        /// </summary>
        public IEnumerable<FieldInfo> GetFields(Type type) {
            IEnumerable<FieldInfo> autoSerializeFields =     type.GetFields(BindingFlags.NonPublic | BindingFlags.Public | 
                                                                            BindingFlags.Instance)
                                                                    .Where(field => 
                                                                           !field.IsNotSerialized &&
                                                                           field.GetCustomAttributes(typeof(ObsoleteAttribute), true).Length == 0 &&
                                                                           (field.IsPublic || field.GetCustomAttributes(typeof(SerializeField), true).Length > 0) &&
                                                                           !forbiddenAutoSerializeMemberNames.Contains(field.Name)
                                                                           );

            return autoSerializeFields;
        }
        #endregion
    }
}
