/*
 * Plays pooled visual effect clips for arena replay events. Prepare must run first: it checks that
 * every skill used by cast, projectile or hit events, plus id 0, has a complete catalog profile,
 * and it preloads one instance per distinct template. Present turns one replay event into pending
 * Active entries that carry a start time. Advance, called with the current replay time and actor
 * positions, shows, moves and samples those entries and hands expired ones to Release, which
 * returns them to the pool. The pool, the active list and instanceCount are shared state, and
 * together they cap instances at MaxInstances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Crow.Arena
{
    public sealed class ArenaBattleVfxPlayer : IDisposable
    {
        /// <summary>
        /// Limits the clip instances this player has created and not destroyed, whether pooled or
        /// playing. Create throws when Prepare would pass it; Spawn silently skips instead.
        /// </summary>
        public const int MaxInstances = 96;
        /// <summary>
        /// One scheduled or playing effect. startMs is the replay time in milliseconds when it
        /// becomes visible, and lifetime is measured in seconds from that point.
        /// </summary>
        private sealed class Active
        {
            public ArenaVfxClip template; public ArenaVfxClip clip; public ArenaBattleVfxCatalog.Definition definition; public Vector3 origin; public Vector3 direction; public string actorId; public float startMs; public float lifetime; public bool moving; public bool follow; public bool captureDelayedOrigin; public int seed;
        }
        private readonly ArenaBattleVfxCatalog catalog; private readonly Transform root; private readonly Transform storage; private readonly Camera camera;
        /// <summary>
        /// Keyed by template asset. Each stack holds idle instances parked under storage.
        /// </summary>
        private readonly Dictionary<ArenaVfxClip, Stack<ArenaVfxClip>> pool = new Dictionary<ArenaVfxClip, Stack<ArenaVfxClip>>();
        private readonly List<Active> active = new List<Active>();
        private int instanceCount; private bool disposed;
        public int ActiveCount { get { return active.Count; } }
        public int InstanceCount { get { return instanceCount; } }
        public ArenaBattleVfxPlayer(ArenaBattleVfxCatalog catalog, Transform root, Camera camera = null)
        {
            if (catalog == null) throw new ArgumentNullException("catalog");
            this.catalog = catalog;
            if (root == null) throw new ArgumentNullException("root");
            this.root = root; this.camera = camera;
            // Idle instances are children of this inactive object, so they stay hidden whatever
            // their own active flag says.
            GameObject stage = new GameObject("Arena VFX Inactive Pool");
            stage.transform.SetParent(root, false);
            stage.SetActive(false);
            storage = stage.transform;
        }
        public void Prepare(ArenaReplayData replay)
        {
            if (disposed) throw new ObjectDisposedException("ArenaBattleVfxPlayer");
            // Id 0 is always required, so the catalog needs a complete profile for it even if no
            // event uses it.
            HashSet<int> ids = new HashSet<int> { 0 };
            foreach (ArenaReplayEvent item in replay.events)
                if (item.type == "cast" || item.type == "projectile" || item.type == "hit") ids.Add(item.skillId);
            foreach (int id in ids)
            {
                ArenaBattleVfxCatalog.Definition definition;
                if (!catalog.TryGet(id, out definition)) throw new InvalidOperationException("Missing Arena VFX profile: " + id);
                foreach (ArenaVfxClip template in new[] { definition.cast, definition.delivery, definition.hit, definition.trail })
                {
                    if (template == null || pool.ContainsKey(template)) continue;
                    string error;
                    if (!template.Validate(out error)) throw new InvalidOperationException("Invalid Arena VFX: " + error);
                    Stack<ArenaVfxClip> stack = new Stack<ArenaVfxClip>(); pool.Add(template, stack); stack.Push(Create(template));
                }
                // A profile needs a hit clip and at least one of cast, delivery or trail. This
                // check runs after that profile's templates are preloaded.
                if (definition.hit == null || (definition.cast == null && definition.delivery == null && definition.trail == null)) throw new InvalidOperationException("Incomplete Arena VFX profile: " + id);
            }
        }
        public void Present(ArenaReplayEvent item, Vector3 attacker, Vector3 defender)
        {
            ArenaBattleVfxCatalog.Definition profile;
            if (disposed || !catalog.TryGet(item.skillId, out profile)) return;
            // Any id other than "attacker" resolves to the defender position.
            Vector3 actorOrigin = item.actorId == "attacker" ? attacker : defender, targetOrigin = item.targetId == "attacker" ? attacker : defender;
            // The direction is flattened onto the ground plane. For example, actor (0,0,0) and
            // target (3,5,4) give (0.6,0,0.8). Actors at the same x and z fall back to +x.
            Vector3 direction = targetOrigin - actorOrigin; direction.y = 0; direction = direction.sqrMagnitude < 0.0001f ? Vector3.right : direction.normalized;
            // A cast shows the cast clip after castDelay and a trail that follows the actor; a
            // null clip makes Spawn return without effect.
            if (item.type == "cast") { Spawn(profile.cast, profile, item, actorOrigin, direction, profile.castDelay, false, false); Spawn(profile.trail, profile, item, actorOrigin, direction, 0, false, true); }
            else if (item.type == "projectile" && profile.delivery != null)
            { bool moving = item.status == "straight" || item.status == "boomerang"; Spawn(profile.delivery, profile, item, profile.targetCentered && !moving ? targetOrigin : actorOrigin, direction, 0, moving, false); }
            else if (item.type == "hit") Spawn(profile.hit, profile, item, targetOrigin + Vector3.up * 1.1f, direction, 0, false, false);
        }
        /// <summary>
        /// Templates that Prepare did not preload are ignored. A new instance is made only when the
        /// stack is empty and the cap allows it.
        /// </summary>
        private void Spawn(ArenaVfxClip template, ArenaBattleVfxCatalog.Definition profile, ArenaReplayEvent item, Vector3 origin, Vector3 direction, float delay, bool moving, bool follow)
        {
            Stack<ArenaVfxClip> stack; if (template == null || !pool.TryGetValue(template, out stack)) return; if (stack.Count == 0 && instanceCount >= MaxInstances) return;
            ArenaVfxClip clip = stack.Count > 0 ? stack.Pop() : Create(template); clip.ResetVisual(); clip.transform.SetParent(root, false); clip.transform.position = origin;
            // The angle is in degrees within the XZ plane, so direction (0,0,1) gives 90. Moving
            // clips use projectileRotate and others use rotateToTarget.
            float angle = Mathf.Atan2(direction.z, direction.x) * Mathf.Rad2Deg; bool qualityRotate = moving ? profile.projectileRotate : profile.rotateToTarget;
            clip.transform.rotation = qualityRotate ? (profile.yAxis ? Quaternion.Euler(0, -angle, 0) : Quaternion.Euler(0, 0, angle)) : Quaternion.identity;
            // An unrotated clip is mirrored on x when the effect points left. A rotated clip keeps
            // the template scale.
            Vector3 scale = template.transform.localScale; bool world = qualityRotate; if (!world && direction.x < 0) scale.x = -Mathf.Abs(scale.x); clip.transform.localScale = scale;
            // An event at 2000 ms with castDelay 0.25 starts at 2250 ms. Lifetime is clamped to
            // 0.05–30 s. A delayed spawn re-reads the actor position when it first appears.
            active.Add(new Active { template = template, clip = clip, definition = profile, origin = origin, direction = direction, actorId = item.actorId, startMs = item.timeMs + delay * 1000f, lifetime = Mathf.Clamp(template.Duration, .05f, 30f), moving = moving, follow = follow, captureDelayedOrigin = delay > 0f, seed = item.sequence });
            // The clip stays hidden until Advance reaches its start time.
            clip.gameObject.SetActive(false);
        }
        public void Advance(int replayTimeMs, Vector3 attacker, Vector3 defender)
        {
            // Iterating backwards keeps indices valid when Release removes entries.
            if (disposed) return; for (int i = active.Count - 1; i >= 0; --i)
            {
                Active item = active[i]; float time = (replayTimeMs - item.startMs) / 1000f;
                // Expiry is checked before the not-yet-started case, so an entry past its lifetime
                // is released even if it was never shown.
                if (time >= item.lifetime) { Release(i); continue; } if (time < 0) continue;
                try
                {
                    item.clip.gameObject.SetActive(true); Vector3 actor = item.actorId == "attacker" ? attacker : defender;
                    // The origin is taken from the actor's current position, since the actor may
                    // have moved during the delay.
                    if (item.captureDelayedOrigin) { item.origin = actor; item.clip.transform.position = actor; item.captureDelayedOrigin = false; }
                    if (item.follow) item.clip.transform.position = actor;
                    else if (item.moving)
                    {
                        // deliveryDelay is subtracted from the travel time. A straight projectile
                        // with speed 4 and travel 0.5 s sits 2 units out from its origin.
                        float travel = Mathf.Max(0, time - item.definition.deliveryDelay); float speed = Mathf.Max(.01f, item.definition.projectileSpeed);
                        // After one second a boomerang lerps from its outward point back to the
                        // actor over the next second; travel 1.5 s is halfway back.
                        if (item.definition.boomerang && travel > 1f) item.clip.transform.position = Vector3.Lerp(item.origin + item.direction * speed, actor, Mathf.Clamp01(travel - 1f));
                        else item.clip.transform.position = item.origin + item.direction * speed * travel;
                    }
                    // The event sequence is used as the seed. Any exception during these steps
                    // releases the entry.
                    item.clip.Sample(time, item.seed); item.clip.SampleBillboards(camera);
                }
                catch (Exception) { Release(i); }
            }
        }
        private ArenaVfxClip Create(ArenaVfxClip template)
        {
            if (instanceCount >= MaxInstances) throw new InvalidOperationException("Arena VFX preload exceeds the scene budget.");
            ArenaVfxClip instance = UnityEngine.Object.Instantiate(template, storage, false); instance.gameObject.SetActive(false); instanceCount++; return instance;
        }
        private void Release(int index)
        {
            // A clip destroyed elsewhere compares equal to null in Unity, so only the count is
            // adjusted.
            Active item = active[index]; active.RemoveAt(index); if (item.clip == null) { instanceCount--; return; }
            try { item.clip.ResetVisual(); item.clip.gameObject.SetActive(false); item.clip.transform.SetParent(storage, false); pool[item.template].Push(item.clip); }
            catch (Exception) { if (item.clip != null) { item.clip.gameObject.SetActive(false); if (Application.isPlaying) UnityEngine.Object.Destroy(item.clip.gameObject); else UnityEngine.Object.DestroyImmediate(item.clip.gameObject); } instanceCount--; }
        }
        public void Clear() { for (int i = active.Count - 1; i >= 0; --i) Release(i); }
        public void Dispose()
        {
            // Clear runs before the disposed flag is set, so entries are released normally. A
            // second call does nothing.
            if (disposed) return; Clear();
            disposed = true;
            if (storage != null)
            {
                // Pooled instances are children of storage, so they go with it.
                if (Application.isPlaying) UnityEngine.Object.Destroy(storage.gameObject);
                else UnityEngine.Object.DestroyImmediate(storage.gameObject);
            }
            // Once disposed, Prepare throws, while Present and Advance return at once.
            pool.Clear();
            instanceCount = 0;
        }
    }
}
