/*
 * Restores a SkinnedMeshRenderer's members through the component base, and its bones as separately
 * saved Transforms. The bones are written after the members as a count under "[boneCount]", then
 * one entry per bone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityObject = UnityEngine.Object;
using UnityComponent = UnityEngine.Component;

namespace SaveIt.TypeSerializer.Unity.Component {
    public class SkinnedMeshRendererSerializer : ComponentSerializer {
        public SkinnedMeshRendererSerializer() {
            // bones is removed from automatic members because it is saved explicitly as a count
            // and its elements.
            forbiddenAutoSerializeMemberNames.AddRange( new[] { "skinNormals", "bones"});
        }

        public override bool IsUsable(Type type) {
            return type == typeof(SkinnedMeshRenderer);
        }

        public override void Serialize(object what, SaveContext context) {
            base.Serialize (what, context);
            SkinnedMeshRenderer renderer = (SkinnedMeshRenderer)what;
            context.Save<int>(renderer.bones.Length, "[boneCount]");
            for(int i = 0; i < renderer.bones.Length; ++i) {
                context.Save<Transform>( renderer.bones[i] );
            }
        }
            
        public override void Deserialize(Type type, LoadContext context) {
            base.Deserialize (type, context);

            SkinnedMeshRenderer instance = (SkinnedMeshRenderer)context.CurrentInstance;
            int boneCount = context.Load<int>( "[boneCount]");
            int loadedBones = 0;
            Transform[] bones = new Transform[boneCount];
            for(int i = 0; i < boneCount; ++i) {
                // Each bone arrives through a callback, so the index is copied per iteration. The
                // array is assigned only when all boneCount bones are in, so a partly filled array
                // is never set.
                int currentIndex = i;
                context.Load(delegate (Transform transform) {
                    bones[currentIndex] = transform;
                    ++loadedBones;
                    if(loadedBones == boneCount) {
                        instance.bones = bones;
                    }
                });
            }
        }
    }
}
