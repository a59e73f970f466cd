using System;
using System.IO;

using UnityEngine;

namespace SaveIt.TableSerializer
{
    /// <summary>
    /// A table serializer that serializes a table into a file.
    /// </summary>
    public class File : BinaryTableSerializer
    {
        /// <summary>
        /// The path of the file.
        /// </summary>
        private string name;

        public File(string name)
        {
            this.name = name;
            // A name without a dot gets ".saveIt", e.g. "slot1" becomes "slot1.saveIt". Any dot,
            // even in a directory part such as "./slot1", prevents this.
            if (!this.name.Contains("."))
                this.name += ".saveIt";
        }

        /// <summary>
        /// Serializes a SertializableTable.
        /// </summary>
        /// <param name="table">The table to be serialized.</param>
        public override void Serialize(SerializableTable table)
        {
            // The data is built in memory first, so the file is only created after serialization
            // has succeeded.
            MemoryStream stream = new MemoryStream();
            SerializeStream(table, stream);

            using (FileStream file = new FileStream(name, FileMode.Create))
            {
                // GetBuffer can be longer than the data; Position limits the write to the bytes
                // produced.
                file.Write(stream.GetBuffer(), 0, (int)stream.Position);
            }
        }

        /// <summary>
        /// Deserializes a SertializableTableObject.
        /// </summary>
        /// <returns>The deserialized table of objects.</returns>
        public override SerializableTable Deserialize()
        {
            MemoryStream stream = new MemoryStream();
            using (FileStream file = new FileStream(name, FileMode.Open))
            {
                // SetLength sizes the buffer so the file can be read straight into it. The
                // position stays 0, ready for reading.
                stream.SetLength(file.Length);
                file.Read(stream.GetBuffer(), 0, (int)file.Length);
            }

            return DeserializeStream(stream);
        }

    }
}
