// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (Unity engine), written from the game's calls.
using System;
using System.Collections;
using UnityEngine.Headless;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject gameObjectRef;

        public GameObject gameObject
        {
            get { return gameObjectRef; }
            internal set { gameObjectRef = value; }
        }

        public Transform transform => gameObjectRef.transform;

        internal override string GetName() => ReferenceEquals(gameObjectRef, null) ? base.GetName() : gameObjectRef.name;
        internal override void SetName(string value)
        {
            if (ReferenceEquals(gameObjectRef, null)) base.SetName(value);
            else gameObjectRef.name = value;
        }

        public T GetComponent<T>() => gameObjectRef.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObjectRef.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => gameObjectRef.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObjectRef.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObjectRef.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObjectRef.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObjectRef.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObjectRef.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive) => gameObjectRef.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool enabledFlag = true;

        public bool enabled
        {
            get { return enabledFlag; }
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (this is MonoBehaviour behaviour) Engine.EnabledChanged(behaviour);
            }
        }

        public bool isActiveAndEnabled => enabledFlag && !destroyed && gameObjectRef.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool awakeQueued;
        /// <summary>OnEnable has run and OnDisable has not run since.</summary>
        internal bool running;
        internal bool started;
        internal bool startQueued;
        internal Action updateCall;
        internal Action lateUpdateCall;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (destroyed || !gameObjectRef.IsLive)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Engine.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.owner == this) Engine.StopCoroutine(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine != null) Engine.StopCoroutines(this, routine);
        }

        public void StopAllCoroutines() => Engine.StopCoroutines(this, null);
    }
}
