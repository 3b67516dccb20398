// Stand-in for the spine-csharp skeleton model: ExposedList, SkeletonData, Skeleton, Skin, Slot, Attachment, Animation, Event (Spine), written from the game's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Spine
{
    public class ExposedList<T> : IEnumerable<T>
    {
        public T[] Items = new T[0];
        public int Count;

        public void Add(T item)
        {
            if (Count == Items.Length) Array.Resize(ref Items, Math.Max(4, Count * 2));
            Items[Count++] = item;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return Items[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Animation
    {
        public Animation(string name, float duration)
        {
            Name = name;
            Duration = duration;
        }

        public string Name { get; }
        public float Duration { get; }
    }

    /// <summary>A user event keyed in an animation.</summary>
    public class Event
    {
        public string String { get; }
    }

    public abstract class Attachment
    {
        public string Name { get; protected set; }
    }

    public class Skin
    {
        public struct SkinEntry
        {
            public SkinEntry(int slotIndex, string name, Attachment attachment)
            {
                SlotIndex = slotIndex;
                Name = name;
                Attachment = attachment;
            }

            public int SlotIndex { get; }
            public string Name { get; }
            public Attachment Attachment { get; }
        }

        readonly Dictionary<(int, string), SkinEntry> attachments = new Dictionary<(int, string), SkinEntry>();

        public Skin(string name)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        public string Name { get; }

        public ICollection<SkinEntry> Attachments => attachments.Values;

        /// <summary>Adds the other skin's attachments, replacing any for the same slot and name.</summary>
        public void AddSkin(Skin skin)
        {
            foreach (SkinEntry entry in skin.attachments.Values) attachments[(entry.SlotIndex, entry.Name)] = entry;
        }

        /// <summary>Spine copies mesh attachments here; attachments hold no mesh in this stand-in, so it adds them as they are.</summary>
        public void CopySkin(Skin skin) => AddSkin(skin);

        public void RemoveAttachment(int slotIndex, string name) => attachments.Remove((slotIndex, name));
    }

    public class Slot
    {
        internal Slot(string name)
        {
            Name = name;
        }

        internal string Name { get; }
        public Attachment Attachment { get; set; }
    }

    /// <summary>
    /// Skeleton data is art, and the art is not here: every SkeletonData is a blank placeholder with no
    /// bones, slots or skins. It answers FindAnimation(name) with a blank one-second animation of that name
    /// (kept in Animations afterwards), so callers that play animations keep going.
    /// </summary>
    public class SkeletonData
    {
        internal const float PlaceholderAnimationDuration = 1f;

        public ExposedList<Skin> Skins { get; } = new ExposedList<Skin>();
        public ExposedList<Animation> Animations { get; } = new ExposedList<Animation>();
        public Skin DefaultSkin { get; }
        public float Height { get; }

        public Skin FindSkin(string skinName)
        {
            if (skinName == null) throw new ArgumentNullException(nameof(skinName));
            foreach (Skin skin in Skins)
                if (skin.Name == skinName) return skin;
            return null;
        }

        public Animation FindAnimation(string animationName)
        {
            foreach (Animation animation in Animations)
                if (animation.Name == animationName) return animation;
            var blank = new Animation(animationName, PlaceholderAnimationDuration);
            Animations.Add(blank);
            return blank;
        }
    }

    public class Skeleton
    {
        public Skeleton(SkeletonData data)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public SkeletonData Data { get; }
        public ExposedList<Slot> Slots { get; } = new ExposedList<Slot>();
        public Skin Skin { get; private set; }
        public float ScaleX { get; set; } = 1f;
        public float ScaleY { get; set; } = 1f;
        public float A { get; set; } = 1f;

        public void SetSkin(Skin newSkin) => Skin = newSkin;

        public Slot FindSlot(string slotName)
        {
            foreach (Slot slot in Slots)
                if (slot.Name == slotName) return slot;
            return null;
        }

        // The placeholder data has no bones or slots, so the setup poses leave nothing to reset.
        public void SetSlotsToSetupPose() { }

        public void SetBonesToSetupPose() { }

        public void SetToSetupPose()
        {
            SetBonesToSetupPose();
            SetSlotsToSetupPose();
        }
    }
}
