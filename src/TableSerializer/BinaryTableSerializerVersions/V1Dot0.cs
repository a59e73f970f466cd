/*
 * Reads and writes a whole SerializableTable in one binary layout. A table is a row count followed
 * by each row. A row is its id, type name and property count, then, for each property, its name, a
 * has-value flag and, when set, two type names and the value. Values are encoded by Helper, so
 * both directions must stay in step with it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SaveIt.TableSerializer.BinaryTableSerializerVersions
{
    class V1Dot0
    {
        public static void Serialize(BinaryWriter writer, SerializableTable table)
        {
            writer.Write(table.Content.Length);

            foreach (SerializableObject tableEntry in table.Content)
                SerializeObject(writer, tableEntry);

            // Flushes the writer so every row reaches the underlying stream before the caller goes
            // on.
            writer.Flush();
        }

        public static void SerializeObject(BinaryWriter writer, SerializableObject entry)
        {
            writer.Write(entry.Id);
            // A missing type name, as on the root row, is written as an empty string, so it reads
            // back as empty rather than null.
            writer.Write(entry.TypeName ?? string.Empty);

            writer.Write(entry.Properties.Count);
            foreach (var property in entry.Properties)
            {
                writer.Write(property.Name);

                if (property.Value != null)
                {
                    writer.Write(true);
                    writer.Write(property.TypeName);

                    // Two names are stored. The property's own TypeName is kept as data, while the
                    // value's runtime type decides how the bytes are read. For example, a
                    // reference property holds the target's type name, but its Value is an int id,
                    // so Int32 is written here.
                    writer.Write(property.Value.GetType().GetSaveItTypeName());
                    Helper.WriteValue(property.Value, writer);
                }
                else
                {
                    writer.Write(false);
                }
            }
        }

        public static SerializableTable Deserialize(BinaryReader reader)
        {
            SerializableTable result = new SerializableTable();
            int tableSize = reader.ReadInt32();
            if (tableSize < 0)
                throw new SaveItInvalidDataException("Invalid table size: " + tableSize);

            List<SerializableObject> content = new List<SerializableObject>();
            for (int i = 0; i < tableSize; i++)
            {
                SerializableObject val = DeserializeObject(reader);
                content.Add(val);
            }

            result.Content = content.ToArray();
            return result;
        }

        /// <summary>
        /// Reads fields in the same order SerializeObject wrote them. A property flagged without a
        /// value keeps a null Value and TypeName.
        /// </summary>
        public static SerializableObject DeserializeObject(BinaryReader reader)
        {
            SerializableObject result = new SerializableObject();

            result.Id = reader.ReadInt32();
            result.TypeName = reader.ReadString();

            int propertyCount = reader.ReadInt32();
            for (int i = 0; i < propertyCount; i++)
            {
                Property property = new Property();
                result.Properties.Add(property);

                property.Name = reader.ReadString();
                bool hasValue = reader.ReadBoolean();
                if (hasValue)
                {
                    property.TypeName = reader.ReadString();
                    string typeName = reader.ReadString();

                    // The runtime type name must resolve through Type.GetType, or the bytes of the
                    // value cannot be read.
                    Type type = Type.GetType(typeName);
                    if (type == null)
                    {
                        UnityEngine.Debug.LogError(typeName + " is no valid type.");
                        throw new SaveItInvalidDataException(typeName + " is no valid type.");
                    }
                    property.Value = Helper.ReadValue(reader, type);
                }
            }

            return result;
        }
    }
}
