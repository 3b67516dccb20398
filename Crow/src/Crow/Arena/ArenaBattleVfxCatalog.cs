/*
 * Holds a serializable table of per-skill visual effect settings and looks one up by skill id. A
 * lookup succeeds only when exactly one non-null entry carries that id.
 */
using System;
using UnityEngine;

namespace Crow.Arena
{
    public sealed class ArenaBattleVfxCatalog : ScriptableObject
    {
        [Serializable]
        public sealed class Definition
        {
            public int skillId;
            public string animationName;
            public float castDelay;
            public float deliveryDelay;
            public float deliveryDuration;
            public float projectileSpeed;
            public float animationSpeed = 1f;
            public bool targetCentered;
            public bool rotateToTarget;
            public bool yAxis;
            public bool boomerang;
            public bool projectileRotate;
            public ArenaVfxClip cast;
            public ArenaVfxClip delivery;
            public ArenaVfxClip hit;
            public ArenaVfxClip trail;
        }

        public Definition[] definitions = Array.Empty<Definition>();

        public bool TryGet(int skillId, out Definition definition)
        {
            definition = null;
            // A null array reports not found instead of throwing.
            if (definitions == null)
                return false;

            foreach (Definition candidate in definitions)
            {
                if (candidate == null || candidate.skillId != skillId)
                    continue;
                // Getting here means an earlier entry already matched. For example, two entries
                // with skillId 7 make TryGet(7) return false with a null definition, so a
                // duplicated id reads the same as a missing one.
                if (definition != null)
                {
                    definition = null;
                    return false;
                }
                definition = candidate;
            }

            return definition != null;
        }
    }
}
