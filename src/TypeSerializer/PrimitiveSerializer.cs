/*
 * Writes strings and primitive values such as int, float and bool straight through the context,
 * and on load takes the raw stored value as the current instance.
 */
using System;

namespace SaveIt.TypeSerializer {
    public class PrimitiveSerializer : ITypeSerializer {
        #region ITypeSerializer implementation
        public virtual bool IsUsable(Type type) {
            return type == typeof(string) || type.IsPrimitive;
        }

        public virtual void Serialize(object what, SaveContext context) {
            context.Save<object>(what);
        }

        public virtual void Deserialize(Type type, LoadContext context) {
            context.CurrentInstance = context.Load();
        }
        #endregion
    }
}
