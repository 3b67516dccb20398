// Stand-in for UnityEngine.ParticleSystem and its modules (Unity engine), written from the game's calls.
namespace UnityEngine
{
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    // Holds the play state and the simulated time; no particles are made.
    public class ParticleSystem : Component
    {
        public struct MainModule
        {
            internal ParticleSystem system;
            public bool playOnAwake => system.playOnAwakeValue;
            public float simulationSpeed { get => system.simulationSpeedValue; set => system.simulationSpeedValue = value; }
            public ParticleSystemStopAction stopAction => system.stopActionValue;
        }
        public struct CollisionModule { public bool enabled => false; }
        public struct TriggerModule { public bool enabled => false; }
        public struct SubEmittersModule { public bool enabled => false; }

        internal bool playOnAwakeValue = true;
        internal float simulationSpeedValue = 1f;
        internal ParticleSystemStopAction stopActionValue = ParticleSystemStopAction.None;
        private bool playing;
        private bool paused;

        public MainModule main => new MainModule { system = this };
        public CollisionModule collision => default;
        public TriggerModule trigger => default;
        public SubEmittersModule subEmitters => default;
        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }

        public void Play() { playing = true; paused = false; }
        public void Pause(bool withChildren) { paused = true; }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            playing = false;
            paused = false;
        }
        /// <summary>
        /// Ignores t, restart and fixedTimeStep and advances no time, only leaving the system
        /// playing and paused; Unity's Simulate fast-forwards the particles by t.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            playing = true;
            paused = true;
        }
        public bool IsAlive(bool withChildren) => playing;
    }

    public class ParticleSystemRenderer : Renderer { }
}
