/*
 * Saves any array as its rank, then the length of each dimension, then every element in flattened
 * order. It rebuilds the array by creating one with those lengths and filling it once all element
 * loads have reported back.
 */
using System;
using System.Collections.Generic;

namespace SaveIt.TypeSerializer {
    public class ArraySerializer : ITypeSerializer {
        #region ITypeSerializer implementation
        public bool IsUsable(Type type) {
            return type.IsArray;
        }

        public void Serialize(object what, SaveContext context) {
            Array array = what as Array;

            context.Save<int>(array.Rank);
            for(int dimIndex = 0; dimIndex < array.Rank; ++dimIndex) {
                context.Save<int>(array.GetLength(dimIndex));
            }

            List<object> objects = ArrayHelper.FlattenMulti(array);
            for(int i = 0; i < objects.Count; ++i) {
                context.Save<object>(objects[i]);
            }
        }

        public void Deserialize(Type type, LoadContext context) {
            int arrayDimensionCount = context.Load<int>();
            List<object> arrayRanks = new List<object>();
            // A 2×3 array is stored as 2, then 2 and 3, then six elements, so on load rawLength
            // becomes 2 * 3 = 6.
            int rawLength = 1;
            for(int i = 0; i < arrayDimensionCount; ++i) {
                int rank = context.Load<int>();
                rawLength *= rank;
                arrayRanks.Add(rank);
            }

            object instance = context.CurrentInstance;
            if( context.CurrentInstance == null ) { 
                // Activator receives the lengths as constructor arguments, one per dimension,
                // which is why they are kept as objects.
                instance = Activator.CreateInstance(type, arrayRanks.ToArray());
                context.CurrentInstance = instance;
            }

            object[] rawValues = new object[rawLength];
            int loadCount = 0;
            Action onFinishedLoading = delegate {
                Array array = instance as Array;
                int index = 0;
                ArrayHelper.Dimensionalize(rawValues, array, 0, ref index);
            };

            for (int i = 0; i < rawLength; ++i) {
                // A per-iteration copy of the index, because the loop variable is shared by all
                // callbacks and may have moved on before a callback runs.
                int currentIndex = i;
                context.Load(delegate(object result) { 
                    rawValues[currentIndex] = result;
                    ++loadCount;
                    if( loadCount == rawLength ) {
                        onFinishedLoading();
                    }
                });
            }

            // Border case: zero length array
            if(rawLength == 0) {
                onFinishedLoading();
            }
        }
        #endregion

        public ArraySerializer() {
        }
    }
}
