/*
 * Encodes property values to a BinaryWriter and decodes them from a BinaryReader for the table
 * format that V1Dot0 writes. WriteValue and ReadValue write no type tag of their own, so the
 * reader must be handed the same type the writer saw and must read the bytes in the same order.
 * Arrays carry their element type name, rank and lengths ahead of the flattened elements. Enums
 * are stored as their names, and the listed Unity structs as their components. Other values go to
 * the BinaryWriter.Write overload whose parameter type matches.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;

using UnityEngine;

namespace SaveIt.TableSerializer.BinaryTableSerializerVersions
{
    class Helper
    {
        /// <summary>
        /// Unity struct types that WriteValue and ReadValue encode component by component rather
        /// than through a BinaryWriter.Write overload.
        /// </summary>
        public static Type[] AllowedStructs = new Type[]{
                typeof(Vector2),
                typeof(Vector3),
                typeof(Vector4),
                typeof(Quaternion),
                typeof(Color),
                typeof(Color32)
                };

        #region array

        /// <summary>
        /// Layout: element type name, rank, one length per dimension, then every element with no
        /// per-element tag. For example, an int[2,3] becomes the name, then 2, 2, 3, then six ints.
        /// ReadArray reads exactly this sequence back.
        /// </summary>
        public static void WriteArray(Array array, BinaryWriter writer)
        {
            writer.Write(array.GetType().GetElementType().GetSaveItTypeName());

            writer.Write(array.Rank);

            for (int i = 0; i < array.Rank; i++)
                writer.Write(array.GetLength(i));

            // ReadArray refills the array with ArrayHelper.Dimensionalize from a flat list, so the
            // element order written here must be the order Dimensionalize fills in.
            List<object> values = ArrayHelper.Flatten(array);
            foreach (object o in values)
            {
                WriteValue(o, writer);
            }
        }

        /// <summary>
        /// Writes only the value's bytes, with no type information. V1Dot0 writes the runtime type
        /// name first and checks for null before calling, because value.GetType() needs an
        /// instance.
        /// </summary>
        public static void WriteValue(System.Object value, BinaryWriter writer)
        {
            Type type = value.GetType();
            if (type.IsArray)
            {
                WriteArray((Array)value, writer);
                return;
            }

            // An enum is written as its name string through the String branch below, and ReadValue
            // turns it back with Enum.Parse, so renaming a member breaks older data.
            if (type.IsEnum)
            {
                type = typeof(String);
                value = value.ToString();
            }

            // Each struct writes its components in a fixed order (x, y, z, w or r, g, b, a) that
            // ReadValue reads back in the same order. A Vector3 takes three 4-byte floats, which
            // is 12 bytes.
            if (type == typeof(Vector2))
            {
                Vector2 val = (Vector2)value;
                writer.Write(val.x);
                writer.Write(val.y);
                return;
            }

            if (type == typeof(Vector3))
            {
                Vector3 val = (Vector3)value;
                writer.Write(val.x);
                writer.Write(val.y);
                writer.Write(val.z);
                return;
            }

            if (type == typeof(Vector4))
            {
                Vector4 val = (Vector4)value;
                writer.Write(val.x);
                writer.Write(val.y);
                writer.Write(val.z);
                writer.Write(val.w);
                return;
            }

            if (type == typeof(Quaternion))
            {
                Quaternion val = (Quaternion)value;
                writer.Write(val.x);
                writer.Write(val.y);
                writer.Write(val.z);
                writer.Write(val.w);
                return;
            }

            if (type == typeof(Color))
            {
                Color val = (Color)value;
                writer.Write(val.r);
                writer.Write(val.g);
                writer.Write(val.b);
                writer.Write(val.a);
                return;
            }

            // Color32 components are bytes, so this writes 4 bytes where Color writes 16.
            if (type == typeof(Color32))
            {
                Color32 val = (Color32)value;
                writer.Write(val.r);
                writer.Write(val.g);
                writer.Write(val.b);
                writer.Write(val.a);
                return;
            }


            // Any other type is matched by reflection to a BinaryWriter.Write overload with
            // exactly that parameter type. If there is none, GetMethod yields null and the call
            // fails; the value and type are logged and the exception is rethrown.
            try
            {
                MethodInfo methodInfo = writer.GetType().GetMethod("Write", new[] { type });
                methodInfo.Invoke(writer, new[]{value});
            }
            catch
            {
                Debug.LogError(value.ToString() + " (" + type + ")");
                throw;
            }
        }

        /// <summary>
        /// Reverses WriteArray. The element type is taken from the stream through Type.GetType, not
        /// from the caller. It rejects an unknown type name, a rank below 1 and a negative length.
        /// </summary>
        public static Array ReadArray(BinaryReader reader)
        {
            string elementTypeString = reader.ReadString();
            Type elementType = Type.GetType(elementTypeString);
            if (elementType == null)
                throw new SaveItInvalidDataException("Unknown array element type '" + elementTypeString + "'.");

            int rank = reader.ReadInt32();
            if (rank < 1)
                throw new SaveItInvalidDataException("Invalid array rank: " + rank);

            List<int> dimensions = new List<int>();
            // The element count is a long so the product of lengths can be checked against
            // int.MaxValue before it overflows. For example, lengths 70000 and 70000 give
            // 4,900,000,000, which throws. Because each partial product is capped, the next
            // multiplication also stays inside a long.
            long count = 1;
            for (int i = 0; i < rank; i++)
            {
                int length = reader.ReadInt32();
                if (length < 0)
                    throw new SaveItInvalidDataException("Invalid array length: " + length);

                count *= length;
                if (count > int.MaxValue)
                    throw new SaveItInvalidDataException("Array is too large.");

                dimensions.Add(length);
            }

            List<object> values = new List<object>();
            for (long i = 0; i < count; i++)
            {
                object val = ReadValue(reader, elementType);

                values.Add(val);
            }

            // The array is created only after all elements are read. Dimensionalize then spreads
            // the flat values over its dimensions in order.
            Array array = Array.CreateInstance(elementType, dimensions.ToArray());

            int firstIndex = 0;
            ArrayHelper.Dimensionalize(values.ToArray(), array, 0, ref firstIndex, null);

            return array;
        }
        #endregion

        /// <summary>
        /// Must mirror WriteValue byte for byte for each type. For an array type, ReadArray reads
        /// its own element type name from the stream.
        /// </summary>
        public static object ReadValue(BinaryReader reader, Type type)
        {
            if (type.IsArray)
                return ReadArray(reader);

            if (type == typeof(Boolean))
            {
                return reader.ReadBoolean();
            }
            if (type == typeof(Byte))
            {
                return reader.ReadByte();
            }
            if (type == typeof(Char))
            {
                return reader.ReadChar();
            }
            if (type == typeof(Decimal))
            {
                return reader.ReadDecimal();
            }
            if (type == typeof(Double))
            {
                return reader.ReadDouble();
            }
            if (type == typeof(Int16))
            {
                return reader.ReadInt16();
            }
            if (type == typeof(Int32))
            {
                return reader.ReadInt32();
            }
            if (type == typeof(Int64))
            {
                return reader.ReadInt64();
            }
            if (type == typeof(SByte))
            {
                return reader.ReadSByte();
            }
            if (type == typeof(Single))
            {
                return reader.ReadSingle();
            }
            if (type == typeof(String))
            {
                return reader.ReadString();
            }
            if (type == typeof(UInt16))
            {
                return reader.ReadUInt16();
            }
            if (type == typeof(UInt32))
            {
                return reader.ReadUInt32();
            }
            if (type == typeof(UInt64))
            {
                return reader.ReadUInt64();
            }
            // Reached only for enum types, since no primitive or string check above matches them;
            // the stored name is parsed back to the member.
            if (type.IsEnum)
            {
                string valueString = reader.ReadString();
                return Enum.Parse(type, valueString); 
            }
            if (type == typeof(Vector2))
            {
                float x = reader.ReadSingle();
                float y = reader.ReadSingle();

                return new Vector2(x, y);
            }
            if (type == typeof(Vector3))
            {
                float x = reader.ReadSingle();
                float y = reader.ReadSingle();
                float z = reader.ReadSingle();

                return new Vector3(x, y, z);
            }
            if (type == typeof(Vector4))
            {
                float x = reader.ReadSingle();
                float y = reader.ReadSingle();
                float z = reader.ReadSingle();
                float w = reader.ReadSingle();

                return new Vector4(x, y, z, w);
            }
            if (type == typeof(Quaternion))
            {
                float x = reader.ReadSingle();
                float y = reader.ReadSingle();
                float z = reader.ReadSingle();
                float w = reader.ReadSingle();

                return new Quaternion(x, y, z, w);
            }
            if (type == typeof(Color))
            {
                float r = reader.ReadSingle();
                float g = reader.ReadSingle();
                float b = reader.ReadSingle();
                float a = reader.ReadSingle();

                return new Color(r, g, b, a);
            }
            if (type == typeof(Color32))
            {
                byte r = reader.ReadByte();
                byte g = reader.ReadByte();
                byte b = reader.ReadByte();
                byte a = reader.ReadByte();

                return new Color32(r, g, b, a);
            }

            // Reached for any type with no case above, such as a struct other than the listed
            // Unity types.
            throw new SaveItInvalidDataException("Unknown type '" + type.GetSaveItTypeName() + "'.");
        }
    }
}
