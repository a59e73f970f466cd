/*
 * Picks a concrete binary table serializer from the given name once, in the constructor, and
 * forwards Serialize and Deserialize to it.
 */
using System;
using System.IO;

using UnityEngine;

namespace SaveIt.TableSerializer
{
    public class Smart : ITableSerializer
    {
        string name;
        BinaryTableSerializer tableSerializer;

        public Smart(string name)
        {
            this.name = name;

            // A name starting with http: or https:, in any case, goes to Web. Otherwise a web
            // player uses PlayerPrefs keyed by the file name alone, so "saves/slot1" becomes
            // "slot1". All other cases use File.
            if (name.ToLower().StartsWith("http:") || name.ToLower().StartsWith("https:"))
                this.tableSerializer = new Web(name);
            else if (Application.isWebPlayer)
                this.tableSerializer = new PlayerPrefs(System.IO.Path.GetFileName(name));
            else
                this.tableSerializer = new File(name);
        }

        #region ITableSerializer Members

        public SerializableTable Deserialize()
        {
            return tableSerializer.Deserialize();
        }

        public void Serialize(SerializableTable table)
        {
            tableSerializer.Serialize(table);
        }

        #endregion
    }
}
