#region File Description
//-----------------------------------------------------------------------------
// SoundManager.cs
//
// All things sound go through this.
//-----------------------------------------------------------------------------
#endregion

using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;


namespace BulletEngine
{
    /// <summary>
    /// Wraps every SoundEffectInstance the game plays, each frame setting pan, pitch and volume
    /// from listener and emitter positions and velocities, then disposing stopped instances and
    /// returning their slots to a fixed pool.
    /// </summary>
    public class SoundManager : GameObjectBase
    {
        /// <summary>
        /// At zero the volume band never decays toward the loudest level heard, so the band stays
        /// pinned at c_BaseSoundLevel.
        /// </summary>
        private const float c_SoundLevelFalloffRate = 0.0f;    // how fast we increase the volume band for distance calculations
        private const float c_BaseSoundLevel = 120f;            // the loudest you can hear something without having it un-balance the sound
        private const int MAX_LOADED_INSTANCES = 300;           // HARD CODED into XNAFramework
        private const int MAX_PLAYING_INSTANCES = 300;

        private const float MinSoundDistance = 1f;         // used for 3d panning

        //--------------------------------------------------------
        public class SoundEffectPlayState
        {
            public SoundState State;                // (read) the current sound effects state
            public float dBPressureLevel;           // the base volume of the sound effect
            public Vector3 Position;                // allows setting position/velociy while the sound works its way through the system
            public Vector3 Velocity;
            /// <summary>
            /// Null means no change requested; UpdateState consumes the value and sets it back to
            /// null after applying it.
            /// </summary>
            public SoundState? DesiredState;        // (write) the desired state, by setting this you can control the underlying effect object

            internal void Reset()
            {
                State = SoundState.Stopped;
                dBPressureLevel = 0f;
                Position = Vector3.Zero;
                Velocity = Vector3.Zero;
                DesiredState = null;
            }
        }

        /// <summary>
        /// Pooled record pairing an effect instance with its public state; Reset returns it to a
        /// reusable blank state.
        /// </summary>
        protected class SoundPositionInstance
        {
            public SoundEffectInstance Effect;
            public Boolean RetireWhenStopped = true;
            public Boolean IsAmbient;
            public SoundEffectPlayState PublicState;


            //..............................

            public void UpdateState()
            {
                if (Effect == null)
                {
                    // gracefully handle null effect objects (needed because we now retire non-looped sounds automatically)
                    PublicState.State = SoundState.Stopped;
                    return;
                }

                // update the effect to the desired state
                if (PublicState.DesiredState.HasValue)
                {
                    // Each transition runs only from a state where it is valid, so repeating a
                    // request, such as Stopped on a stopped sound, does nothing.
                    switch (PublicState.DesiredState.Value)
                    {
                        case SoundState.Stopped:
                            if (Effect.State != SoundState.Stopped)
                                Effect.Stop();
                            break;
                        case SoundState.Paused:
                            if (Effect.State == SoundState.Playing)
                                Effect.Pause();
                            break;
                        case SoundState.Playing:
                            if (Effect.State == SoundState.Paused)
                                Effect.Resume();
                            else if (Effect.State == SoundState.Stopped)
                                Effect.Play();
                            break;
                    }
                    PublicState.DesiredState = null;
                }

                PublicState.State = Effect.State;
            }

            internal void Reset()
            {
                Effect = null;
                IsAmbient = false;
                RetireWhenStopped = true;
                PublicState.Reset();
            }

        }
        //--------------------------------------------------------

        private List<SoundPositionInstance> m_PlayingEffects = new List<SoundPositionInstance>();
        private bool m_IsPaused;

        private static readonly float log2 = (float)Math.Log(2.0);

        private Vector3 m_ListenerPosition = Vector3.Zero;
        public Vector3 ListenerPosition {
            get { return m_ListenerPosition; }
            set { m_ListenerPosition = value; }
        }

        private Vector3 m_ListenerVelocity = Vector3.Zero;
        public Vector3 ListenerVelocity {
            get { return m_ListenerVelocity; }
            set { m_ListenerVelocity = value; }
        }

        private Vector3 m_ListenerForward = Vector3.Forward;
        public Vector3 ListenerForward {
            get { return m_ListenerForward; }
            set { m_ListenerForward = value; }
        }

        private double m_GameSpeed = 1.0;

        private float m_PrevMaxSoundLevel = c_BaseSoundLevel;

        public SoundManager(GameBase game)
            : base(game)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        public override void Update(DualGameTime gameTime)
        {
            UpdateAllEffects(gameTime);
            base.Update(gameTime);
        }

        protected void UpdateAllEffects(DualGameTime gameTime)
        {
            // The log keeps pitch at 0 for normal speed; for example a speed of 10 gives +1 and
            // 0.1 gives -1. A speed of zero gives negative infinity, which the clamp turns into
            // -1.
            float pitchAdjustment = (float)Math.Log10(m_GameSpeed);
            pitchAdjustment = MathHelper.Clamp(pitchAdjustment, -1.0f, 1.0f);
  
            // retire any sounds that have stopped
            foreach (SoundPositionInstance instance in m_PlayingEffects)
            {
                instance.UpdateState();
                // Retired instances are only collected here, because removing from
                // m_PlayingEffects while enumerating it would throw.
                if (instance.PublicState.State == SoundState.Stopped && instance.RetireWhenStopped)
                {
                    soundsToRetire.AppendWithResize(instance);
                }
            }

            // update sound effects
            float loudestSoundLevel = 0;
            float soundLevel;
            foreach (SoundPositionInstance instance in m_PlayingEffects)
            {
                if (instance.PublicState.State != SoundState.Stopped)
                {
                    // Uses the band from the previous frame, because this frame's loudest level is
                    // still being worked out.
                    AdjustSoundEffect(m_PrevMaxSoundLevel, pitchAdjustment, instance, out soundLevel);
                    loudestSoundLevel = Math.Max(loudestSoundLevel, soundLevel);
                }
            }
            m_PrevMaxSoundLevel = loudestSoundLevel;

            {   // adjust sound volume band for next update
                float volumeBandFalloff = c_SoundLevelFalloffRate * gameTime.ElapsedGameTimeSeconds;
                // With a rate r, the band moves toward this frame's loudest level by r times the
                // elapsed seconds; it never drops below c_BaseSoundLevel.
                m_PrevMaxSoundLevel = (m_PrevMaxSoundLevel * (1 - volumeBandFalloff)) + (loudestSoundLevel * volumeBandFalloff);
                if (m_PrevMaxSoundLevel < c_BaseSoundLevel)
                    m_PrevMaxSoundLevel = c_BaseSoundLevel;
            }

            // retire sound effects marked for deletion
            {
                foreach (SoundPositionInstance instance in soundsToRetire)
                {
                    m_PlayingEffects.Remove(instance);
                    // Disposal comes before Reset, because Reset clears the Effect reference.
                    instance.Effect.Dispose();
                    instance.Reset();
                    m_RetiredEffects.ReleaseClaim(instance);
                }
                soundsToRetire.Clear();
            }
        }

        /// <summary>
        /// Converts a frequency ratio to octaves; for example 2.0 gives 1 and 0.5 gives -1, which
        /// matches the pitch range of SoundEffectInstance.
        /// </summary>
        static float FrequencyShiftToPitchOctave(float freq)
        {
            return (float)Math.Log(freq) / log2;
        }

        private void AdjustSoundEffect(float maxSoundLevel, float pitchAdjustment, SoundPositionInstance instance, out float dbLevelAtListener)
        {
            // Ambient sounds are treated as one unit away, so they get no distance attenuation.
            float dist = instance.IsAmbient ? 1.0f : (m_ListenerPosition - instance.PublicState.Position).Length();
            float veloc = 0;
            // Get the velocity along the vector between the emitter and the listener to
            // be used to determine the Doppler shift.
            if (!instance.IsAmbient)
            {
                Vector3 relVel = instance.PublicState.Velocity - m_ListenerVelocity;
                Vector3 toEmitter = instance.PublicState.Position - m_ListenerPosition;
                if (toEmitter == Vector3.Zero)
                {
                    // this is an in-your-ear sound
                    veloc = relVel.Length();
                    instance.Effect.Pan = 0f;
                }
                else
                {
                    Vector3 dirToEmitter = Vector3.Normalize(toEmitter);
                    veloc = Vector3.Dot(dirToEmitter, relVel);

                    // Find the direction to the emitter to determine the panning direction.
                    Vector3 right = Vector3.Cross(m_ListenerForward, Vector3.Up);
                    float turn = Vector3.Dot(dirToEmitter, right);
                    // For example, at a distance of 1 or less the pan is 0, so the sound is
                    // centred; at 2.2 the sensitivity is 0.4; from 3.7 on it is capped at 0.9.
                    float sensitivity = MathHelper.Clamp((dist - MinSoundDistance) / 3f, 0.0f, 0.9f); // sounds more than a certain amount away pan behind us, sounds closer pan correct direction
                    float pan = sensitivity * turn;
                    instance.Effect.Pan = pan;
                }

                // Uses 340 as the speed of sound. An emitter receding at 340 gives a ratio of 0.5,
                // which is -1 octave; one closing at 340 or faster gives an infinite ratio, and the
                // clamp below keeps the result within -1 to 1.
                float veloc_adj = (340 / Math.Max(340 + veloc, 0f));
                float freq = FrequencyShiftToPitchOctave(veloc_adj);
                float pitchF = MathHelper.Clamp(pitchAdjustment + freq, -1.0f, 1.0f);

                instance.Effect.Pitch = pitchF;
            }
            else
            {
                instance.Effect.Pitch = MathHelper.Clamp(pitchAdjustment, -1.0f, 1.0f);
            }

            // Compute the sound pressure level for the sound source at the point where the listener is...
            // (From The Physics Hypertextbook: http://physics.info/inverse-square/)

            // ...And now scale the sound volume based on the computed sound pressure level.
            float baseLoudness = c_BaseSoundLevel;

            float distMinOne = Math.Max(1f, dist);
            // Inverse-square falloff of -20·log10(d) dB; for example a 120 dB sound heard at 10
            // units arrives at 100 dB. Distances under 1 are raised to 1, so nothing gets louder
            // than its base level.
            float finalLoudness = instance.PublicState.dBPressureLevel - 20 * (float)Math.Log10(distMinOne / MinSoundDistance);
            dbLevelAtListener = finalLoudness;

            float relativeLoudness = finalLoudness / baseLoudness;

            // Rescales so that a ratio of 1 gives full volume and about 0.01 or less gives
            // silence; for example 100/120 gives about 0.83.
            relativeLoudness = MathHelper.Clamp((relativeLoudness * 1.01f - 0.01f), 0f, 1f);

            instance.Effect.Volume = MathHelper.Clamp(relativeLoudness, 0f, 1f);

            // When the effect that this object is wrapping is updated, the XNA API checks to see
            // if it's out of date and reverts the Volume, Pan, and Pitch change.  Telling it to
            // update the state here keeps the two in sync so the XNA API doesn't do this.
            instance.UpdateState();
        }

        private PartialArray<SoundPositionInstance> soundsToRetire = new PartialArray<SoundPositionInstance>(32);

        public SoundEffectPlayState PlayEffect(SoundEffect effect, Vector3 position, int dBLoudness, bool loop, bool retireWhenStopped, bool startPaused)
        {
            // Claims a slot from the pool; every path out of this method must either add the slot
            // to m_PlayingEffects or release it back to the pool.
            var instance = m_RetiredEffects.GetClaim();
            instance.Reset();
            instance.PublicState.Position = position;
            instance.PublicState.dBPressureLevel = dBLoudness;

            try
            {
                instance.RetireWhenStopped = retireWhenStopped;
                instance.IsAmbient = false;
                instance.Effect = effect.CreateInstance();
                float soundLevel;
                // Sets pan, pitch and volume before Play, so the first audible frame is already
                // positioned. Pitch adjustment is 0 here, so game speed only takes effect from the
                // next update.
                AdjustSoundEffect(m_PrevMaxSoundLevel, 0.0f, instance, out soundLevel);
                instance.Effect.IsLooped = loop;
                instance.Effect.Play();
                if (startPaused)
                    instance.Effect.Pause();
                instance.UpdateState();
                m_PlayingEffects.Add(instance);
            }
            catch (InstancePlayLimitException)
            {
                // silently fail for case of too many sounds playing at once
                instance.Effect?.Dispose();
                m_RetiredEffects.ReleaseClaim(instance);
                // The released slot keeps its own state, so a later claim cannot reuse the
                // caller's.
                return new SoundEffectPlayState() { State = SoundState.Stopped };
            }

            return instance.PublicState;
        }

        /// <summary>
        /// Same as PlayEffect, except that IsAmbient skips distance, panning and Doppler shift.
        /// </summary>
        public SoundEffectPlayState PlayEffectAmbient(SoundEffect effect, int dBLoudness, bool loop, bool retireWhenStopped, bool startPaused)
        {
            var instance = m_RetiredEffects.GetClaim();
            instance.Reset();
            instance.PublicState.dBPressureLevel = dBLoudness;

            try
            {
                instance.RetireWhenStopped = retireWhenStopped;
                instance.IsAmbient = true;
                instance.Effect = effect.CreateInstance();
                float soundLevel;
                AdjustSoundEffect(m_PrevMaxSoundLevel, 0.0f, instance, out soundLevel);
                instance.Effect.IsLooped = loop;
                instance.Effect.Play();
                if (startPaused)
                    instance.Effect.Pause();
                instance.UpdateState();
                m_PlayingEffects.Add(instance);
            }
            catch (InstancePlayLimitException)
            {
                // silently fail for case of too many sounds playing at once
                instance.Effect?.Dispose();
                m_RetiredEffects.ReleaseClaim(instance);
                return new SoundEffectPlayState() { State = SoundState.Stopped };
            }

            return instance.PublicState;
        }

        public void ClearAllEffects()
        {
            foreach (SoundPositionInstance instance in m_PlayingEffects)
            {
                // The instances are not retired through soundsToRetire here, so any pending
                // retirees are not touched by this method.
                instance.Effect.Stop();
                instance.UpdateState();
                instance.Effect.Dispose();
                instance.Reset();
                m_RetiredEffects.ReleaseClaim(instance);
            }
            m_PlayingEffects.Clear();
        }

        public void SetGameSpeed(double gameSpeed)
        {
            m_GameSpeed = gameSpeed;
        }

        public void SetPauseState(bool isPaused)
        {
            m_IsPaused = isPaused;
            if (m_IsPaused)
            {
                // A default DualGameTime is passed so the band falloff step adds nothing while the
                // game is paused.
                UpdateAllEffects(new DualGameTime());
            }
        }

        private static SoundPositionInstance CreateEmptyEffectInstance()
        {
            return new SoundPositionInstance { PublicState = new SoundEffectPlayState() };
        }

        /// <summary>
        /// The pool holds 256 slots and creates them ready for use, each with a PublicState
        /// attached.
        /// </summary>
        private ClaimReleaseArray<SoundPositionInstance> m_RetiredEffects = new ClaimReleaseArray<SoundPositionInstance>(256, CreateEmptyEffectInstance);
    }
}
