// Stand-in for the Unity engine: the Animator, and the controller data (parameters, states, trigger clips with events) that the host builds in code.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = string.Empty;
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }

        internal AnimatorControllerParameter Copy() => (AnimatorControllerParameter)MemberwiseClone();
    }

    /// <summary>
    /// A controller with one layer ("Base Layer"). Stand-in: Unity loads controllers from assets; here the host
    /// builds them with AddParameter, AddState and AddTriggerClip. The first state added is the default state.
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
        internal const string LayerName = "Base Layer";

        internal struct ClipEvent
        {
            internal float time;
            internal string function;
        }

        internal sealed class State
        {
            internal string name;
            internal int shortNameHash;
            internal int fullPathHash;
            internal float length = 1f;
            internal bool isClip;
            internal ClipEvent[] events = new ClipEvent[0];
        }

        private readonly List<AnimatorControllerParameter> parameterList = new List<AnimatorControllerParameter>();
        private readonly List<State> states = new List<State>();
        private readonly List<(int triggerHash, State state)> triggerClips = new List<(int, State)>();

        /// <summary>Stand-in: an empty controller for the host to fill.</summary>
        public RuntimeAnimatorController() { }

        /// <summary>Stand-in: an empty, named controller for the host to fill.</summary>
        public RuntimeAnimatorController(string name) => this.name = name;

        /// <summary>Stand-in builder: adds a parameter with default value 0 / false.</summary>
        public RuntimeAnimatorController AddParameter(string name, AnimatorControllerParameterType type) =>
            AddParameter(new AnimatorControllerParameter { name = name, type = type });

        /// <summary>Stand-in builder: adds a parameter (its defaultFloat/defaultInt/defaultBool are the start values).</summary>
        public RuntimeAnimatorController AddParameter(AnimatorControllerParameter parameter)
        {
            if (parameter == null || string.IsNullOrEmpty(parameter.name)) throw new ArgumentException("A parameter needs a name.");
            if (FindParameterIndex(parameter.nameHash) >= 0) throw new ArgumentException($"Parameter '{parameter.name}' already exists.");
            parameterList.Add(parameter.Copy());
            return this;
        }

        /// <summary>Stand-in builder: adds a state (length 1 s, looping, no events) unless it exists. The first state is the default.</summary>
        public RuntimeAnimatorController AddState(string name)
        {
            GetOrAddState(name);
            return this;
        }

        /// <summary>
        /// Stand-in builder: when <paramref name="trigger"/> is set, the state <paramref name="state"/> plays once for
        /// <paramref name="length"/> seconds (at speed 1), sends each event's function to the GameObject when its time
        /// is reached, then returns to the default state. Adds the trigger parameter and the state if missing; the clip
        /// belongs to the state, so Play on that state runs it too (the last call for a state sets its clip).
        /// </summary>
        public RuntimeAnimatorController AddTriggerClip(string trigger, string state, float length, params (float time, string function)[] events)
        {
            int triggerHash = Animator.StringToHash(trigger);
            int index = FindParameterIndex(triggerHash);
            if (index < 0) AddParameter(trigger, AnimatorControllerParameterType.Trigger);
            else if (parameterList[index].type != AnimatorControllerParameterType.Trigger) throw new ArgumentException($"Parameter '{trigger}' is not a trigger.");

            State s = GetOrAddState(state);
            s.isClip = true;
            s.length = Math.Max(0f, length);
            List<ClipEvent> list = new List<ClipEvent>();
            foreach ((float time, string function) in events ?? new (float, string)[0])
            {
                if (string.IsNullOrEmpty(function)) throw new ArgumentException("An animation event needs a function name.");
                list.Add(new ClipEvent { time = Mathf.Clamp(time, 0f, s.length), function = function });
            }
            // Stable sort by time: events at the same time keep the order given.
            s.events = list.ToArray();
            for (int i = 1; i < s.events.Length; i++)
            {
                ClipEvent e = s.events[i];
                int j = i - 1;
                while (j >= 0 && s.events[j].time > e.time) { s.events[j + 1] = s.events[j]; j--; }
                s.events[j + 1] = e;
            }

            triggerClips.RemoveAll(t => t.triggerHash == triggerHash);
            triggerClips.Add((triggerHash, s));
            return this;
        }

        private State GetOrAddState(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A state needs a name.");
            int hash = Animator.StringToHash(name);
            foreach (State existing in states)
            {
                if (existing.shortNameHash == hash) return existing;
            }
            State s = new State { name = name, shortNameHash = hash, fullPathHash = Animator.StringToHash(LayerName + "." + name) };
            states.Add(s);
            return s;
        }

        internal IReadOnlyList<AnimatorControllerParameter> Parameters => parameterList;
        internal IReadOnlyList<(int triggerHash, State state)> TriggerClips => triggerClips;
        internal State DefaultState => states.Count > 0 ? states[0] : null;

        internal int FindParameterIndex(int hash)
        {
            for (int i = 0; i < parameterList.Count; i++)
            {
                if (parameterList[i].nameHash == hash) return i;
            }
            return -1;
        }

        /// <summary>A state by short-name hash or full-path hash ("Base Layer.Name"), as Unity accepts both.</summary>
        internal State FindState(int hash)
        {
            foreach (State s in states)
            {
                if (s.shortNameHash == hash || s.fullPathHash == hash) return s;
            }
            return null;
        }
    }

    public struct AnimatorStateInfo
    {
        private readonly int m_FullPath;
        private readonly int m_Name;
        private readonly float m_NormalizedTime;
        private readonly float m_Length;

        internal AnimatorStateInfo(int fullPath, int shortName, float normalizedTime, float length)
        {
            m_FullPath = fullPath;
            m_Name = shortName;
            m_NormalizedTime = normalizedTime;
            m_Length = length;
        }

        public int fullPathHash => m_FullPath;
        public int shortNameHash => m_Name;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;

        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == m_FullPath || hash == m_Name;
        }
    }

    /// <summary>
    /// Runs its controller's single layer: parameters, the current state and its time, trigger clips and their events.
    /// Advanced once per frame in the player loop (after Update and coroutines, before LateUpdate) by
    /// Time.deltaTime * speed while active and enabled. Disabling it (or its GameObject) resets it on re-activation,
    /// as Unity does; while inactive, setters and Play are ignored.
    /// </summary>
    public class Animator : Behaviour
    {
        private struct Value
        {
            internal float f;
            internal int i;
            internal bool b;
        }

        private const float TimeTolerance = 1e-5f;

        private static readonly List<Animator> animators = new List<Animator>();

        [SerializeField] private RuntimeAnimatorController m_Controller;
        [NonSerialized] private float m_Speed = 1f;
        [NonSerialized] private RuntimeAnimatorController bound;
        [NonSerialized] private Value[] values = new Value[0];
        [NonSerialized] private bool wasActive;
        [NonSerialized] private RuntimeAnimatorController.State current;
        [NonSerialized] private float stateTime;
        [NonSerialized] private int nextEvent;
        [NonSerialized] private int stateRun;

        public Animator() => animators.Add(this);
        internal static void ClearAll() => animators.Clear();

        internal static void StepAll()
        {
            float deltaTime = Time.deltaTime;
            foreach (Animator a in animators.ToArray())
            {
                if (a.destroyed || ReferenceEquals(a.gameObject, null) || a.gameObject.destroyed)
                {
                    animators.Remove(a);
                    continue;
                }
                if (!a.isActiveAndEnabled)
                {
                    a.wasActive = false;
                    continue;
                }
                a.Advance(deltaTime * a.m_Speed);
            }
        }

        public static int StringToHash(string name) => StableHash.Of(name);

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set => m_Controller = value;
        }

        public float speed
        {
            get => m_Speed;
            set => m_Speed = value;
        }

        public int layerCount => m_Controller != null ? 1 : 0;

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                if (m_Controller == null) return new AnimatorControllerParameter[0];
                IReadOnlyList<AnimatorControllerParameter> list = m_Controller.Parameters;
                AnimatorControllerParameter[] copy = new AnimatorControllerParameter[list.Count];
                for (int i = 0; i < copy.Length; i++) copy[i] = list[i].Copy();
                return copy;
            }
        }

        // --- Parameters. Unknown names, wrong types, or an inactive Animator: ignored (Unity only warns). ---

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => Write(id, AnimatorControllerParameterType.Float, (ref Value v) => v.f = value);

        /// <summary>Moves the float toward <paramref name="value"/>, closing the gap exponentially with time constant <paramref name="dampTime"/>.</summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(StringToHash(name), value, dampTime, deltaTime);

        public void SetFloat(int id, float value, float dampTime, float deltaTime) =>
            Write(id, AnimatorControllerParameterType.Float, (ref Value v) =>
            {
                if (dampTime <= 0f) v.f = value;
                else if (deltaTime > 0f) v.f = value + (v.f - value) * (float)Math.Exp(-deltaTime / dampTime);
            });

        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => Read(id, AnimatorControllerParameterType.Float).f;

        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => Write(id, AnimatorControllerParameterType.Int, (ref Value v) => v.i = value);
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => Read(id, AnimatorControllerParameterType.Int).i;

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => Write(id, AnimatorControllerParameterType.Bool, (ref Value v) => v.b = value);
        public bool GetBool(string name) => GetBool(StringToHash(name));

        /// <summary>Reads a Bool, or whether a Trigger is set.</summary>
        public bool GetBool(int id)
        {
            int index = IndexOf(id);
            if (index < 0) return false;
            AnimatorControllerParameterType type = m_Controller.Parameters[index].type;
            return (type == AnimatorControllerParameterType.Bool || type == AnimatorControllerParameterType.Trigger) && values[index].b;
        }

        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => Write(id, AnimatorControllerParameterType.Trigger, (ref Value v) => v.b = true);
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => Write(id, AnimatorControllerParameterType.Trigger, (ref Value v) => v.b = false);

        private delegate void Change(ref Value v);

        private void Write(int id, AnimatorControllerParameterType type, Change change)
        {
            if (!Sync()) return;
            int index = IndexOf(id);
            if (index >= 0 && m_Controller.Parameters[index].type == type) change(ref values[index]);
        }

        private Value Read(int id, AnimatorControllerParameterType type)
        {
            int index = IndexOf(id);
            return index >= 0 && m_Controller.Parameters[index].type == type ? values[index] : default;
        }

        private int IndexOf(int id)
        {
            Sync();
            return bound == null ? -1 : bound.FindParameterIndex(id);
        }

        // --- States (layer 0 only; layer -1 means "the layer that has it", which is layer 0). ---

        public bool HasState(int layerIndex, int stateID) =>
            m_Controller != null && (layerIndex == 0 || layerIndex == -1) && m_Controller.FindState(stateID) != null;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            Play(StringToHash(stateName), layer, normalizedTime, stateName);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            Play(stateNameHash, layer, normalizedTime, stateNameHash.ToString());

        /// <summary>Switches at once (no blending in the stand-in), <paramref name="fixedTimeOffset"/> seconds into the state.</summary>
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            if (!Sync() || !CheckLayer(layer)) return;
            RuntimeAnimatorController.State s = bound.FindState(stateHashName);
            if (s == null)
            {
                Debug.LogWarning($"Animator.GotoState: State could not be found ({stateHashName})", this);
                return;
            }
            EnterState(s, s.length > 0f ? fixedTimeOffset / s.length : 0f);
        }

        private void Play(int hash, int layer, float normalizedTime, string label)
        {
            if (!Sync() || !CheckLayer(layer)) return;
            RuntimeAnimatorController.State s = bound.FindState(hash);
            if (s == null)
            {
                Debug.LogWarning($"Animator.GotoState: State could not be found ({label})", this);
                return;
            }
            if (float.IsNegativeInfinity(normalizedTime))
            {
                if (s == current) return;
                normalizedTime = 0f;
            }
            EnterState(s, normalizedTime);
        }

        private bool CheckLayer(int layer)
        {
            if (layer == 0 || layer == -1) return true;
            Debug.LogWarning($"Invalid Layer Index '{layer}'", this);
            return false;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Sync();
            if (current == null || layerIndex != 0) return default;
            float normalized = current.length > 0f ? stateTime / current.length : 0f;
            return new AnimatorStateInfo(current.fullPathHash, current.shortNameHash, normalized, current.length);
        }

        /// <summary>Always false: the stand-in switches states at once.</summary>
        public bool IsInTransition(int layerIndex) => false;

        /// <summary>Advances the Animator by <paramref name="deltaTime"/> * speed now (0 evaluates the current pose, firing events due at this time).</summary>
        public void Update(float deltaTime) => Advance(deltaTime * m_Speed);

        // --- The machine. ---

        /// <summary>Binds a newly assigned controller, and resets on (re)activation. True when active with a controller.</summary>
        private bool Sync()
        {
            if (!ReferenceEquals(bound, m_Controller))
            {
                bound = m_Controller;
                ResetToDefaults();
                wasActive = false;
            }
            bool active = isActiveAndEnabled;
            if (active && !wasActive) ResetToDefaults();
            wasActive = active;
            return active && bound != null;
        }

        private void ResetToDefaults()
        {
            if (bound == null)
            {
                values = new Value[0];
                current = null;
                return;
            }
            IReadOnlyList<AnimatorControllerParameter> list = bound.Parameters;
            values = new Value[list.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i].f = list[i].defaultFloat;
                values[i].i = list[i].defaultInt;
                values[i].b = list[i].type == AnimatorControllerParameterType.Bool && list[i].defaultBool;
            }
            EnterState(bound.DefaultState, 0f);
        }

        private void EnterState(RuntimeAnimatorController.State s, float normalizedTime)
        {
            stateRun++;
            current = s;
            if (s == null) return;
            if (s.isClip) normalizedTime = Mathf.Clamp01(normalizedTime);
            stateTime = Math.Max(0f, normalizedTime) * s.length;
            nextEvent = FirstEventAtOrAfter(stateTime);
        }

        private int FirstEventAtOrAfter(float time)
        {
            int i = 0;
            while (i < current.events.Length && current.events[i].time < time) i++;
            return i;
        }

        private void Advance(float delta)
        {
            if (!Sync()) return;
            ConsumeTrigger();
            if (current == null) return;
            if (delta < 0f)
            {
                stateTime = Math.Max(0f, stateTime + delta);
                nextEvent = FirstEventAtOrAfter(stateTime);
                return;
            }
            stateTime += delta;

            RuntimeAnimatorController.State s = current;
            int run = stateRun;
            // A tolerance of a few ulps, so that 6 frames of 1/60 s do reach an event at 0.1 s.
            float reached = (s.isClip ? Math.Min(stateTime, s.length) : stateTime) + TimeTolerance;
            while (nextEvent < s.events.Length && s.events[nextEvent].time <= reached)
            {
                string function = s.events[nextEvent++].function;
                gameObject.SendMessage(function, null, SendMessageOptions.DontRequireReceiver);
                // A receiver may have switched state, disabled or destroyed us: the rest of this clip is moot.
                if (run != stateRun || !isActiveAndEnabled) return;
            }
            if (s.isClip && stateTime + TimeTolerance >= s.length)
            {
                EnterState(bound.DefaultState, 0f);
            }
        }

        /// <summary>The first set trigger (in the order its clip was added) that has a clip starts it and is consumed.</summary>
        private void ConsumeTrigger()
        {
            foreach ((int triggerHash, RuntimeAnimatorController.State state) in bound.TriggerClips)
            {
                int index = bound.FindParameterIndex(triggerHash);
                if (index >= 0 && values[index].b)
                {
                    values[index].b = false;
                    EnterState(state, 0f);
                    return;
                }
            }
        }
    }
}
