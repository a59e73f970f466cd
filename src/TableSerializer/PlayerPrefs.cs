using System;
using System.IO;
using System.Text;

using UnityEngine;

namespace SaveIt.TableSerializer
{
    /// <summary>
    /// A table serializer that uses PlayerPrefs to serialize a table into.
    /// </summary>
    public class PlayerPrefs : BinaryTableSerializer
    {
        /// <summary>
        /// The name of the object tree.
        /// </summary>
        private string name;

        public PlayerPrefs(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Serializes a SertializableTable.
        /// </summary>
        /// <param name="table">The table to be serialized.</param>
        public override void Serialize(SerializableTable table)
        {
            MemoryStream stream = new MemoryStream();

            SerializeStream(table, stream);

            // PlayerPrefs holds strings only, so the binary data is Base64 encoded.
            string result = Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length);

            UnityEngine.PlayerPrefs.SetString(name, result);
            // Writes the preferences to storage now instead of waiting for application exit.
            UnityEngine.PlayerPrefs.Save();
        }

        /// <summary>
        /// Deserializes a SertializableTableObject.
        /// </summary>
        /// <returns>The deserialized table of objects.</returns>
        public override SerializableTable Deserialize()
        {
            string playerPrefsContent = UnityEngine.PlayerPrefs.GetString(name);

            MemoryStream stream = new MemoryStream(Convert.FromBase64String(playerPrefsContent));
            return DeserializeStream(stream);
        }
    }
}
