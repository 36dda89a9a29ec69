using System.Linq;
using Microsoft.Xna.Framework;

namespace BulletEngine
{
    /// Helper for emitting particles from a moving object.
    public struct ParticleEmitter
    {
        /// <summary>
        /// Update changes this struct's fields. If you call it on a copy, such as a value read
        /// through a property or list indexer, the position and leftover time are lost.
        /// </summary>
        public ParticleSystem System { get { return particleSystem; } }

        ParticleSystem particleSystem;
        float timeBetweenParticles;
        Vector3 previousPosition;
        float timeLeftOver;

        /// Initializes a new exhaust smoke emitter.
        public ParticleEmitter(ParticleSystem particleSystem,
                               float particlesPerSecond, Vector3 initialPosition)
        {
            this.particleSystem = particleSystem;
            // For example, 20 per second gives 0.05 s spacing. A rate of 0 gives infinity, so no
            // particles are ever emitted.
            this.timeBetweenParticles = 1 / particlesPerSecond;
            this.previousPosition = initialPosition;
            this.timeLeftOver = 0;
        }

        /// Updates the smoke emitter, creating the appropriate
        /// amount of new particles for the objects current position.
        public void Update(double elapsedGameTime, Vector3 newPosition)
        {
            // This early return also skips updating previousPosition.
            if (particleSystem == null)
                return;

            // Work out how much time has passed since the previous update.
            float timeElapsed = (float)elapsedGameTime;

            // A zero or negative step emits nothing and avoids dividing by zero, but still records
            // the new position.
            if (timeElapsed > 0)
            {
                // Work out the directional vector from the previous position
                // to this update's position, in units per second.
                Vector3 velocity = (newPosition - previousPosition) / timeElapsed;

                // Keep track of how much time is left over from the previous update,
                // so that if a cycle takes less than one frame to execute, we don't
                // lose the fractional part.
                float timeToSpend = timeLeftOver + timeElapsed;
                // Starting below zero places the first particle at the point where the previous
                // interval ends. For example, spacing 0.05, leftover 0.02 and elapsed 0.1 give
                // particles at 0.03 and 0.08 (mu 0.3 and 0.8) and carry 0.02 forward.
                float currentTime = -timeLeftOver;

                // Counter for looping over the time interval.
                while (timeToSpend > timeBetweenParticles)
                {
                    currentTime += timeBetweenParticles;
                    timeToSpend -= timeBetweenParticles;

                    // Work out the optimal position for this particle. This will produce
                    // evenly spaced particles regardless of the object speed, particle
                    // creation frequency, or variations in timing.
                    float mu = currentTime / timeElapsed;
                    
                    Vector3 particlePosition = Vector3.Lerp(previousPosition, newPosition, mu);
                    

                    // Create the particle.
                    particleSystem.AddParticle(particlePosition, velocity);
                }

                // Save any leftover time amount.
                timeLeftOver = timeToSpend;
            }

            previousPosition = newPosition;
        }
    }
}
