/*
 * Extends component saving for AudioSource with whether the source is playing. This is stored
 * under "[isPlaying]" unless the Saveable's ignore list names isPlaying.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SaveIt.TypeSerializer.Unity.Component {
    public class AudioSourceSerializer : ComponentSerializer {
        public AudioSourceSerializer() {
            // isPlaying is kept out of automatic member saving and handled by hand below.
            forbiddenAutoSerializeMemberNames.AddRange(new[] {
                "isPlaying"
            });
        }

        public override bool IsUsable(Type type) {
            return type == typeof(AudioSource);
        }

        public override void Serialize(object what, SaveContext context) {
            AudioSource source = (AudioSource)what;

            IEnumerable<string> forbiddenMemberNames = FindForbiddenMembers(source);
            if(CanSerializeMember("isPlaying", forbiddenMemberNames)) {
                context.Save<bool>(source.isPlaying, "[isPlaying]");
            }

            base.Serialize (what, context);
        }

        public override void Deserialize(Type type, LoadContext context) {
            // The base fills members into the existing component before the playback state is
            // read.
            base.Deserialize (type, context);

            AudioSource audioSource = (AudioSource)context.CurrentInstance;
            IEnumerable<string> forbiddenMemberNames = FindForbiddenMembers(audioSource);
            if(CanSerializeMember("isPlaying", forbiddenMemberNames)) {
                if(context.Load<bool>("[isPlaying]")) {
                    // Play is deferred to LoadCompleted, so the source starts only after the whole
                    // load has finished rather than partway through restoring.
                    context.LoadCompleted += delegate {
                        audioSource.Play();
                    };
                }
            }
        }
    }
}
