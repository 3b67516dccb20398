/*
 * Serializable data types for replay actors and events; ArenaReplayActor.Copy is a memberwise
 * clone, so the copy shares its skillIds and starpawIds arrays with the original.
 */
using System;

namespace Crow.Arena
{
    [Serializable]
    public sealed class ArenaReplayActor
    {
        public string id, name, maxHp, maxMp, hp, mp;
        public float x, z;
        public int[] skillIds, starpawIds;
        public ArenaReplayActor Copy() { return (ArenaReplayActor) MemberwiseClone(); }
    }
    [Serializable]
    public sealed class ArenaReplayEvent
    {
        public int sequence, timeMs, skillId;
        public string type, actorId, targetId, hp, mp, value, status;
        public float x, z;
    }
}
