using System;
using Microsoft.Xna.Framework;

namespace BulletEngine
{
    /// <summary>
    /// Holds the live particles of one kind, as its ParticleSettings describe them: each new
    /// particle takes part of its emitter's velocity plus a random spread, and expires after the
    /// settings' Duration. At most MaxParticles live at once; more are dropped.
    /// </summary>
    public class ParticleSystem
    {
        public struct Particle
        {
            public Vector3 Position;
            public Vector3 Velocity;
            public Color Color;
            public float Time;      // the system's clock when the particle was added
        }

        public readonly ParticleSettings Settings;
        public readonly CircularArrayQueue<Particle> Particles;

        private readonly Random random = new Random();
        private float currentTime;

        public ParticleSystem(ParticleSettings settings)
        {
            Settings = settings;
            Particles = new CircularArrayQueue<Particle>(settings.MaxParticles);
        }

        public void AddParticle(Vector3 position, Vector3 velocity)
        {
            if (Particles.IsFull)
                return;

            velocity *= Settings.EmitterVelocitySensitivity;

            // A random sideways push in the horizontal plane, and a random upward one.
            float horizontalVelocity = MathHelper.Lerp(Settings.MinHorizontalVelocity, Settings.MaxHorizontalVelocity, (float)random.NextDouble());
            double horizontalAngle = random.NextDouble() * MathHelper.TwoPi;
            velocity.X += horizontalVelocity * (float)Math.Cos(horizontalAngle);
            velocity.Z += horizontalVelocity * (float)Math.Sin(horizontalAngle);
            velocity.Y += MathHelper.Lerp(Settings.MinVerticalVelocity, Settings.MaxVerticalVelocity, (float)random.NextDouble());

            Particles.Enqueue(new Particle
            {
                Position = position,
                Velocity = velocity,
                Color = Color.Lerp(Settings.MinColor, Settings.MaxColor, (float)random.NextDouble()),
                Time = currentTime,
            });
        }

        /// <summary>
        /// Advances the clock and retires the particles older than Duration.
        /// </summary>
        public void Update(float elapsedSeconds)
        {
            currentTime += elapsedSeconds;
            float duration = (float)Settings.Duration.TotalSeconds;
            while (!Particles.IsEmpty && currentTime - Particles.PeekFirst.Time > duration)
                Particles.Pop();
        }
    }
}
