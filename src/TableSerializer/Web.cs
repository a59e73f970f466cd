/*
 * Sends a serialized table to a URL as the body of a WWW post and reads a table back from the
 * bytes of a WWW response, reusing the request from the last save when there is one.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;

namespace SaveIt.TableSerializer {
    public class Web : BinaryTableSerializer {
        string url;
        public WWW WWW;
        public Web ( string url ) {
            this.url = url;
        }

        public override void Serialize(SerializableTable table) {
            MemoryStream serializedStream = new MemoryStream();
            SerializeStream(table, serializedStream);
            serializedStream.Position = 0;
            WWW = new WWW(url, serializedStream.ToArray());
        }

        public override SerializableTable Deserialize() {
            // Without a prior save, a plain GET request is made to the same URL.
            if (WWW == null)
                WWW = new WWW(url);
            return DeserializeStream(new MemoryStream(WWW.bytes));
        }
    }
}
