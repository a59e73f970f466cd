/*
 * Saves any IEnumerable as its elements under the keys "0", "1" and onward, followed by the total
 * under "[Count]". It restores the collection by loading the count, gathering every element
 * through callbacks, and then adding them all to the instance. How elements are added depends on
 * the collection: IList.Add, IDictionary.Add with each element's Key and Value, or a generic Add,
 * Enqueue or Push found by reflection.
 */
using System;
using System.Collections;
using System.Reflection;

namespace SaveIt.TypeSerializer {
    public class EnumerableSerializer : ITypeSerializer {
        #region ITypeSerializer implementation
        public bool IsUsable(Type type) {
            // Matching by name finds the non-generic IEnumerable, which generic collections also
            // implement.
            return type.GetInterface("IEnumerable") != null;
        }

        public void Serialize(object what, SaveContext context) {
            IEnumerable enumerable = what as IEnumerable;
            int count = 0;
            foreach (object obj in enumerable) {
                // For three elements the keys are "0", "1" and "2", and "[Count]" holds 3; the
                // count is written after the loop because it is only known then.
                context.Save<object>(obj, count.ToString());
                ++count;
            }
            context.Save<int>( count, "[Count]");
        }

        public void Deserialize(Type type, LoadContext context) {
            object instance = context.CurrentInstance;
            if(context.CurrentInstance == null) {
                instance = Activator.CreateInstance(type);
                context.CurrentInstance = instance;
            }
            int count = context.Load<int>("[Count]");

            object[] rawValues = new object[count];
            int loadCount = 0;
            Action onFinishedLoading = delegate {
                if (instance is IList) {
                    IList list = instance as IList;
                    for (int i = 0; i < count; i++) {
                        list.Add( rawValues[i] );
                    }
                } else if (instance is IDictionary) {
                    IDictionary list = instance as IDictionary;
                    for (int i = 0; i < count; i++) {
                        // Each element is expected to expose Key and Value properties, as a saved
                        // KeyValuePair does; they are read by reflection because the pair's type
                        // arguments are not known here.
                        var type2 = rawValues[i].GetType ();
                        PropertyInfo pi = type2.GetProperty ("Key");
                        PropertyInfo pi2 = type2.GetProperty ("Value");
                        var tempKey = pi.GetValue(rawValues [i], null);
                        var tempValue = pi2.GetValue(rawValues [i], null);
                        list.Add(tempKey, tempValue );
                    }
                } else {
                    // Sets, queues, stacks and other collections take the elements through their own
                    // add method. A stack enumerates from its top, so it is pushed from the last one.
                    Type collection = type.GetInterface("ICollection`1");
                    // With no ICollection<T>, Enqueue is tried before Push; for a stack of 3 the
                    // indices passed are 2, 1, 0.
                    MethodInfo add = collection != null ? collection.GetMethod("Add") : (type.GetMethod("Enqueue") ?? type.GetMethod("Push"));
                    if (add != null) {
                        for (int i = 0; i < count; i++) {
                            add.Invoke(instance, new object[] { rawValues[add.Name == "Push" ? count - 1 - i : i] });
                        }
                    }
                }
            };

            for (int i = 0; i < count; i++) {
                int currentIndex = i;
                context.Load( i.ToString(), delegate(object result) {
                    rawValues[currentIndex] = result;
                    ++loadCount;
                    if( loadCount == count ) {
                        onFinishedLoading();
                    }
                });
            }

            // Border case: zero count collection
            if(count == 0) {
                onFinishedLoading();
            }
        }
        #endregion

        public EnumerableSerializer() {
        }
    }
}
