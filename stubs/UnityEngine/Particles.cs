// Stand-in for the Unity engine's particle systems: a system holds its main module's settings
// (start colour, scaling mode) and whether it plays; no particles are simulated.
using System;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        MinMaxGradient startColor = new MinMaxGradient(Color.white);
        ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        bool playing = true;

        /// <summary>A view whose setters write through to the system.</summary>
        public MainModule main => new MainModule(this);
        public bool isPlaying => playing;

        public void Play(bool withChildren = true) => SetPlaying(withChildren, true);
        /// <summary>
        /// In this stub the stop behaviour is ignored and no particles exist. In Unity,
        /// StopEmittingAndClear also removes the particles already alive, while StopEmitting lets
        /// them finish.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) => SetPlaying(withChildren, false);
        void SetPlaying(bool withChildren, bool value)
        {
            foreach (ParticleSystem system in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) system.playing = value;
        }

        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) => this.system = system;
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
            public ParticleSystemScalingMode scalingMode { get => system.scalingMode; set => system.scalingMode = value; }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public class ParticleSystemRenderer : Renderer { }
}
