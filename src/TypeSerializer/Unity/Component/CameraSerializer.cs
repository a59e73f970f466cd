/*
 * Handles Camera components like any other component, except that projectionMatrix and
 * worldToCameraMatrix are left out of automatic member saving and loading.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SaveIt.TypeSerializer.Unity.Component {
    public class CameraSerializer : ComponentSerializer {
        /// <summary>
        /// Both names apply to saving and loading alike, because GetFields and GetProperties
        /// consult the same list.
        /// </summary>
        public CameraSerializer() {
            forbiddenAutoSerializeMemberNames.AddRange(new []{
                "projectionMatrix",
                "worldToCameraMatrix"
            });
        }

        public override bool IsUsable(Type type) {
            return type == typeof(Camera);
        }

        public override void Deserialize(Type type, LoadContext context) {
            base.Deserialize(type, context);
            Camera camera = (Camera)context.CurrentInstance;
        }
    }
}
