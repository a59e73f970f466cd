/*
 * Names a Unity object resource and its type name for contexts' resource lists.
 */
#region usings

using System;
using UnityEngine;

#endregion

namespace SaveIt
{
    [Serializable]
    public class ResourceEntry
    {
        public string Name;
        public string TypeName;
        public UnityEngine.Object Resource;
    }
}
