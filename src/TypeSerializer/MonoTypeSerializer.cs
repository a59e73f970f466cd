/*
 * Saves a Type object as its shortened name from GetSaveItTypeName and restores it by calling
 * Type.GetType on that name.
 */
using System;

namespace SaveIt.TypeSerializer {
    public class MonoTypeSerializer : ITypeSerializer {
        #region ITypeSerializer implementation

        public virtual bool IsUsable(Type type) {
            // IsAssignableFrom also admits subclasses of Type, such as the type objects the
            // runtime hands out.
            return typeof(Type).IsAssignableFrom(type);
        }

        public virtual void Serialize(object what, SaveContext context) {
            context.Save<string>( ( (Type)what).GetSaveItTypeName() );
        }

        public virtual void Deserialize(Type type, LoadContext context) {
            string typeName = context.Load<string>();
            context.CurrentInstance = Type.GetType( typeName );
        }
        #endregion
    }
}
