/*
 * Saves a KeyValuePair of any type arguments as its Key and Value, read by reflection and stored
 * under those two keys, and restores it through its two-argument constructor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SaveIt.TypeSerializer {
    public class KeyValuePairSerializer : ITypeSerializer {
        #region ITypeSerializer implementation
        public bool IsUsable(Type type) {
            if (type.IsGenericType) {
                var genericType = type.GetGenericTypeDefinition();
                return genericType == typeof(KeyValuePair<,>);
            }
            return false;
        }

        public void Serialize(object what, SaveContext context) {
            var type = what.GetType();
            var pi = type.GetProperty ("Key");
            var pi2 = type.GetProperty ("Value");
            context.Save<object>(pi.GetValue(what, null),"Key");
            context.Save<object>(pi2.GetValue(what, null),"Value");
        }

        public void Deserialize(Type type, LoadContext context) {
            // The Value load is nested in the Key callback so both values are at hand before the
            // pair is built; KeyValuePair has no setters, so it cannot be created first and filled
            // later.
            context.Load( "Key", delegate(object key) {
                context.Load( "Value", delegate(object value) {
                    object instance = context.CurrentInstance;
                    if(context.CurrentInstance == null) {
                        instance = Activator.CreateInstance(type, key, value);                        
                        context.CurrentInstance = instance;
                    };
                });
            });
        }
        #endregion

        public KeyValuePairSerializer() {
        }
    }
}
