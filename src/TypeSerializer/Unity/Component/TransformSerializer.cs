/*
 * Saves a Transform's automatic members and also writes, by hand, its parent as the unique id of
 * the parent GameObject plus its local position, rotation and scale. Each of these is stored under
 * a bracketed key and can be skipped through the Saveable ignore list. Loading reads all these
 * values first, then attaches the parent and applies the local values afterwards. When the parent
 * GameObject is not found yet, the work waits on GameObjectSerializer.Created until a GameObject
 * with the saved id appears. Automatic members are filled last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityObject = UnityEngine.Object;

namespace SaveIt.TypeSerializer.Unity.Component {
    public class TransformSerializer : ComponentSerializer {
        public TransformSerializer() {
            // Every position, rotation and direction property is excluded from automatic members;
            // only the parent and the local values are stored, below.
            forbiddenAutoSerializeMemberNames.AddRange( new[] { 
                "eulerAngles",
                "forward",
                "localEulerAngles",
                "localPosition", 
                "localRotation", 
                "localScale",
                "parent",
                "position",
                "right",
                "rotation", 
                "up"});
        }

        public override bool IsUsable(Type type) {
            return type == typeof(Transform);
        }


        public override void Serialize(object what, SaveContext context) {
            Transform transform = (Transform)what;

            SerializeMembers(transform, context);

            IEnumerable<string> forbiddenMembers = FindForbiddenMembers(transform);

            // A root Transform stores a null id, which on load means no parent is set.
            if( CanSerializeMember("parent", forbiddenMembers) ) context.Save<string>( ((transform.parent == null) ? null : UniqueIdentifier.GetUniqueId(transform.parent.gameObject)), "[parent]"); //Selectively excluded
            if( CanSerializeMember("localPosition", forbiddenMembers) ) context.Save<Vector3>(transform.localPosition, "[localPosition]");
            if( CanSerializeMember("localRotation", forbiddenMembers) ) context.Save<Quaternion>(transform.localRotation, "[localRotation]");
            if( CanSerializeMember("localScale", forbiddenMembers) ) context.Save<Vector3>(transform.localScale, "[localScale]");
        }

        public override void Deserialize(Type type, LoadContext context) {
            Transform instance = context.CurrentInstance as Transform;

            IEnumerable<string> forbiddenMembers = FindForbiddenMembers(instance);

                bool canSerializeParent= CanSerializeMember("parent", forbiddenMembers);
                bool canSerializeLocalPosition= CanSerializeMember("localPosition", forbiddenMembers);
                bool canSerializeLocalRotation = CanSerializeMember("localRotation", forbiddenMembers);
                bool canSerializeLocalScale = CanSerializeMember("localScale", forbiddenMembers);

                // Each value defaults to the current one; only values not on the ignore list are
                // loaded and later applied.
                Vector3 localPosition = instance.localPosition;
                if(canSerializeLocalPosition) {
                    localPosition = context.Load<Vector3>("[localPosition]");
                }
                Quaternion localRotation = instance.localRotation;
                if(canSerializeLocalRotation) {
                    localRotation = context.Load<Quaternion>("[localRotation]");
                }
                Vector3 localScale = instance.localScale;
                if(canSerializeLocalScale) {
                    localScale = context.Load<Vector3>("[localScale]");
                }

                GameObject parent = null;
                string parentId = null;
                if( canSerializeParent ) parentId = context.Load<string>("[parent]");

                if(parentId != null) { 
                    parent = UniqueIdentifier.FindGameObjectWithUniqueId(parentId);

                    if(parent == null) { //parent doesn't to exist yet?, create it lately
                        // created is declared first so the handler can unsubscribe itself. It
                        // ignores GameObjects with other ids while the transform still exists, and
                        // unsubscribes on a match or once the transform has been destroyed, which
                        // Unity objects report as false.
                        Action<GameObject,string> created = null;
                        created = delegate(GameObject newGo, string newGosId) {
                            if (newGosId != parentId && instance) {return;}
                            GameObjectSerializer.Created -= created;   
                            if (!instance || !newGo) {return;}

                            Debug.Log(instance.gameObject.name+" found deferred parent: "+newGo.name);
                            // Assigning parent keeps the world pose and changes the local values,
                            // so the saved local position, rotation and scale are set again after
                            // parenting.
                            instance.parent = newGo.transform;
                            if( canSerializeLocalPosition ) instance.localPosition = localPosition;
                            if( canSerializeLocalRotation ) instance.localRotation = localRotation;
                            if( canSerializeLocalScale ) instance.localScale = localScale;
                        };
                        GameObjectSerializer.Created += created; 
                    } else {
                        Debug.Log(instance.gameObject.name+" found parent: "+parent.name);
                        instance.parent = parent.transform;
                        if( canSerializeLocalPosition ) instance.localPosition = localPosition;
                        if( canSerializeLocalRotation ) instance.localRotation = localRotation;
                        if( canSerializeLocalScale ) instance.localScale = localScale;
                    }
                } else {
                    // With no parent id, the local values are applied to the transform where it
                    // already sits.
                    if( canSerializeLocalPosition ) instance.localPosition = localPosition;
                    if( canSerializeLocalRotation ) instance.localRotation = localRotation;
                    if( canSerializeLocalScale ) instance.localScale = localScale;
                }

            // Remaining automatic members are loaded last, after the parent and local values.
            DeserializeMembers(instance, context);

        }
    }
}
