using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace BulletEngine
{
    /// <summary>
    /// Controls the appearance and animation of a particle system.
    /// </summary>
    public class ParticleSettings
    {
        /// <summary>
        /// How long these particles will last.
        /// </summary>
        public TimeSpan Duration = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Random variation in particle lifetime, so particles don't all expire together.
        /// </summary>
        public float DurationRandomness;

        /// <summary>
        /// Gravity that particles fall at. Note that negative is allowed.
        /// </summary>
        public Vector3 Gravity = Vector3.Zero;

        /// <summary>
        /// Controls how much the particle velocity is influenced by the velocity of the emitter.
        /// </summary>
        public float EmitterVelocitySensitivity = 1f;

        /// <summary>
        /// Minimum allowed X/Z velocity for particles.
        /// </summary>
        public float MinHorizontalVelocity;

        /// <summary>
        /// Maximum allowed X/Z velocity for particles.
        /// </summary>
        public float MaxHorizontalVelocity;

        /// <summary>
        /// Minimum allowed Y velocity for particles.
        /// </summary>
        public float MinVerticalVelocity;

        /// <summary>
        /// Maximum allowed Y velocity for particles.
        /// </summary>
        public float MaxVerticalVelocity;

        /// <summary>
        /// End velocity of particles.
        /// </summary>
        public float EndVelocity = 1;

        /// <summary>
        /// Min starting color of particles. Colors are randomized between min and max.
        /// </summary>
        public Color MinColor = Color.White;

        /// <summary>
        /// Max starting color of particles. Colors are randomized between min and max.
        /// </summary>
        public Color MaxColor = Color.White;

        /// <summary>
        /// Minimum allowed rotation of a particle per second.
        /// </summary>
        public float MinRotateSpeed;

        /// <summary>
        /// Maximum allowed rotation of a particle per second.
        /// </summary>
        public float MaxRotateSpeed;

        /// <summary>
        /// Minimum starting size of a particle.
        /// </summary>
        public float MinStartSize = 100;

        /// <summary>
        /// Maximum starting size of a particle.
        /// </summary>
        public float MaxStartSize = 100;

        /// <summary>
        /// Minimum ending size of a particle.
        /// </summary>
        public float MinEndSize = 100;

        /// <summary>
        /// Maximum ending size of a particle.
        /// </summary>
        public float MaxEndSize = 100;

        /// <summary>
        /// The name of the texture the particles will use.
        /// </summary>
        public string TextureName;

        /// <summary>
        /// Maximum number of particles that the particle system using this settings can handle at any one
        /// time.
        /// </summary>
        public int MaxParticles = 100;

        /// <summary>
        /// Minimum age of a starting particle. Used so that all starting particles don't start
        /// at age 0.
        /// </summary>
        public float StartAge;

        /// <summary>
        /// The field initializers give one-second, white, 100-unit particles with no motion and at
        /// most 100 live particles.
        /// </summary>
        public ParticleSettings() { }
    }
}
