/*
 * Adds the live particles of a ParticleSystem to component saving under "[particles]", skipped
 * when the Saveable ignore list names particles. On load the particles are put back after the
 * members are restored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityObject = UnityEngine.Object;
using UnityComponent = UnityEngine.Component;

namespace SaveIt.TypeSerializer.Unity.Component {
    public class ParticleSystemSerializer : ComponentSerializer {

        public ParticleSystemSerializer() {
            // particles is removed from automatic members because it is copied explicitly below.
            forbiddenAutoSerializeMemberNames.AddRange( new[] { "particles"});
        }

        public override bool IsUsable(Type type) {
            return type == typeof(ParticleSystem);
        }

        public override void Serialize(object what, SaveContext context) {
            ParticleSystem particleSystem = (ParticleSystem)what;

            IEnumerable<string> membersToIgnore = FindForbiddenMembers(particleSystem);

            if(CanSerializeMember("particles", membersToIgnore)) {
                // Sized to particleCount so that GetParticles copies every live particle; with 40
                // particles alive, the saved array has 40 entries.
                ParticleSystem.Particle[] particles = new ParticleSystem.Particle[particleSystem.particleCount];
                particleSystem.GetParticles(particles);
                context.Save<ParticleSystem.Particle[]>(particles, "[particles]");
            }
            
            base.Serialize (what, context);
        }

        public override void Deserialize(Type type, LoadContext context) {
            base.Deserialize (type, context);

            ParticleSystem particleSystem = (ParticleSystem)context.CurrentInstance;
            IEnumerable<string> membersToIgnore = FindForbiddenMembers(particleSystem);
            if(CanSerializeMember("particles", membersToIgnore)) {
                ParticleSystem.Particle[] particles = context.Load<ParticleSystem.Particle[]>("[particles]");
                // SetParticles is given the loaded array's own length, so the particle count
                // matches what was saved.
                particleSystem.SetParticles(particles, particles.Length);
            }
        }
    }
}
