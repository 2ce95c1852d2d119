// Stand-in for the Unity engine: animation (Animator and its state and parameter types, animator
// controllers, animation clips, curves and events). Animation keeps its state and draws nothing.
// An Animator with a controller plays it: each layer has a current state (and, while a transition
// blends, a next one), a state's transitions are taken when their parameter conditions hold (a
// trigger is used up by the transition that reads it) and their exit time has come, and since no
// state has a clip its normalized time reaches 1 on the first update after it is entered. Without
// a controller, parameters live in dictionaries, Play/CrossFade set the current state at once, and
// nothing is ever in transition.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        string parameterName = "";
        int hash = Animator.StringToHash("");

        public string name
        {
            get { return parameterName; }
            set
            {
                parameterName = value ?? "";
                hash = Animator.StringToHash(parameterName);
            }
        }

        public int nameHash
        {
            get { return hash; }
        }

        public AnimatorControllerParameterType type { get; set; }

        internal float floatValue;
        internal int intValue = 0;
        internal bool boolValue;

        /// <summary>A parameter known only by its hash (its name is found if the hash came from StringToHash).</summary>
        internal static AnimatorControllerParameter FromHash(int id, AnimatorControllerParameterType type)
        {
            AnimatorControllerParameter p = new AnimatorControllerParameter();
            p.parameterName = Animator.NameOfHash(id) ?? "";
            p.hash = id;
            p.type = type;
            return p;
        }
    }

    public struct AnimatorStateInfo
    {
        int m_FullPath;
        float m_NormalizedTime;
        float m_Length;

        internal AnimatorStateInfo(int fullPath, float normalizedTime, float length)
        {
            m_FullPath = fullPath;
            m_NormalizedTime = normalizedTime;
            m_Length = length;
        }

        public int fullPathHash { get { return m_FullPath; } }
        public float normalizedTime { get { return m_NormalizedTime; } }
        public float length { get { return m_Length; } }
    }

    public struct AnimatorTransitionInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public class AnimationClip : Object
    {
        internal AnimationClip()
        {
            name = "";
        }

        public float length { get; internal set; }
    }

    public enum AnimatorConditionMode { If = 1, IfNot = 2, Greater = 3, Less = 4 }

    /// <summary>A condition of a transition on a parameter (a trigger or bool with If/IfNot, a float or int with Greater/Less).</summary>
    public sealed class AnimatorCondition
    {
        public AnimatorConditionMode mode;
        public string parameter;
        public float threshold;
    }

    /// <summary>A transition to a state: taken when every condition holds and, with an exit time, once the source state's normalized time has reached it; it blends for duration seconds.</summary>
    public sealed class AnimatorStateTransition
    {
        public AnimatorState destinationState;
        public bool hasExitTime;
        public float exitTime = 1f;
        public float duration;
        public readonly List<AnimatorCondition> conditions = new List<AnimatorCondition>();

        public void AddCondition(AnimatorConditionMode mode, float threshold, string parameter)
        {
            conditions.Add(new AnimatorCondition { mode = mode, threshold = threshold, parameter = parameter });
        }
    }

    /// <summary>A state of a layer, known by "Layer.Name"; it has no clip.</summary>
    public sealed class AnimatorState
    {
        public string name;
        internal string fullPath;
        public readonly List<AnimatorStateTransition> transitions = new List<AnimatorStateTransition>();

        public AnimatorStateTransition AddTransition(AnimatorState destination)
        {
            AnimatorStateTransition t = new AnimatorStateTransition { destinationState = destination };
            transitions.Add(t);
            return t;
        }
    }

    /// <summary>A layer: its states (the first added is the default) and the transitions from any state.</summary>
    public sealed class AnimatorControllerLayer
    {
        public string name;
        public readonly List<AnimatorState> states = new List<AnimatorState>();
        public readonly List<AnimatorStateTransition> anyStateTransitions = new List<AnimatorStateTransition>();

        public AnimatorState defaultState
        {
            get { return states.Count > 0 ? states[0] : null; }
        }

        public AnimatorState AddState(string name)
        {
            AnimatorState state = new AnimatorState { name = name, fullPath = this.name + "." + name };
            Animator.StringToHash(state.fullPath);
            states.Add(state);
            return state;
        }

        public AnimatorStateTransition AddAnyStateTransition(AnimatorState destination)
        {
            AnimatorStateTransition t = new AnimatorStateTransition { destinationState = destination };
            anyStateTransitions.Add(t);
            return t;
        }
    }

    /// <summary>An animator controller asset: its layers in order.</summary>
    public class RuntimeAnimatorController : Object
    {
        public readonly List<AnimatorControllerLayer> layers = new List<AnimatorControllerLayer>();

        public AnimatorControllerLayer AddLayer(string name)
        {
            AnimatorControllerLayer layer = new AnimatorControllerLayer { name = name };
            layers.Add(layer);
            return layer;
        }

        /// <summary>A state by its full path, or by its name on the given layer (any layer when layer is -1).</summary>
        internal AnimatorState Find(string name, int layer, out int layerIndex)
        {
            for (int i = 0; i < layers.Count; i++)
            {
                foreach (AnimatorState state in layers[i].states)
                {
                    if (state.fullPath == name || (state.name == name && (layer < 0 || layer == i)))
                    {
                        layerIndex = i;
                        return state;
                    }
                }
            }
            layerIndex = -1;
            return null;
        }
    }

    /// <summary>
    /// Keeps the parameters set on it and the state of each layer. Setting a parameter creates it
    /// (with the type of the setter), and triggers stay set until reset or used by a transition.
    /// With a controller the layers are the controller's and it plays them on each frame, between
    /// the scripts' Update and LateUpdate; without one, Play sets a layer's state at once.
    /// </summary>
    public class Animator : Behaviour
    {
        sealed class LayerState
        {
            internal int fullPathHash;
            internal float normalizedTime;
            internal AnimatorState state;
            internal AnimatorStateTransition transition;
            internal float transitionTime;
            internal bool entered;
        }

        static readonly Dictionary<int, string> hashNames = new Dictionary<int, string>();
        static readonly uint[] crcTable = MakeCrcTable();
        static readonly List<Animator> all = new List<Animator>();

        readonly List<AnimatorControllerParameter> parameterList = new List<AnimatorControllerParameter>();
        readonly Dictionary<int, AnimatorControllerParameter> parameterByHash = new Dictionary<int, AnimatorControllerParameter>();
        List<LayerState> layers = new List<LayerState> { new LayerState() };
        RuntimeAnimatorController layersOf;

        [SerializeField]
        RuntimeAnimatorController m_Controller;

        public Animator()
        {
            lock (all)
            {
                all.Add(this);
            }
        }

        public float speed { get; set; } = 1f;

        /// <summary>The controller the animator plays; its layers start in their default states.</summary>
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return m_Controller; }
            set
            {
                m_Controller = value;
                layersOf = null;
            }
        }

        /// <summary>The CRC-32 of the name's UTF-8 bytes, as Unity computes it.</summary>
        public static int StringToHash(string name)
        {
            name = name ?? "";
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            int hash = (int)(crc ^ 0xFFFFFFFFu);
            lock (hashNames)
            {
                hashNames[hash] = name;
            }
            return hash;
        }

        internal static string NameOfHash(int hash)
        {
            lock (hashNames)
            {
                return hashNames.TryGetValue(hash, out string name) ? name : null;
            }
        }

        static uint[] MakeCrcTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[i] = c;
            }
            return table;
        }

        // ---- parameters ----

        public int parameterCount
        {
            get { return parameterList.Count; }
        }

        public AnimatorControllerParameter[] parameters
        {
            get { return parameterList.ToArray(); }
        }

        AnimatorControllerParameter Find(int id)
        {
            return parameterByHash.TryGetValue(id, out AnimatorControllerParameter p) ? p : null;
        }

        AnimatorControllerParameter FindOrAdd(int id, AnimatorControllerParameterType type)
        {
            AnimatorControllerParameter p = Find(id);
            if (p == null)
            {
                p = AnimatorControllerParameter.FromHash(id, type);
                parameterList.Add(p);
                parameterByHash[id] = p;
            }
            return p;
        }

        public void SetFloat(string name, float value) { SetFloat(StringToHash(name), value); }
        public void SetFloat(int id, float value) { FindOrAdd(id, AnimatorControllerParameterType.Float).floatValue = value; }
        public float GetFloat(int id) { return Find(id)?.floatValue ?? 0f; }

        public int GetInteger(int id) { return Find(id)?.intValue ?? 0; }

        public bool GetBool(int id) { return Find(id)?.boolValue ?? false; }

        public void SetTrigger(string name) { SetTrigger(StringToHash(name)); }
        public void SetTrigger(int id) { FindOrAdd(id, AnimatorControllerParameterType.Trigger).boolValue = true; }
        public void ResetTrigger(string name) { ResetTrigger(StringToHash(name)); }
        public void ResetTrigger(int id) { FindOrAdd(id, AnimatorControllerParameterType.Trigger).boolValue = false; }

        bool Holds(AnimatorCondition c)
        {
            AnimatorControllerParameter p = Find(StringToHash(c.parameter));
            switch (c.mode)
            {
                case AnimatorConditionMode.If:
                    return p != null && p.boolValue;
                case AnimatorConditionMode.IfNot:
                    return p == null || !p.boolValue;
                case AnimatorConditionMode.Greater:
                    return (p == null ? 0f : p.type == AnimatorControllerParameterType.Int ? p.intValue : p.floatValue) > c.threshold;
                default:
                    return (p == null ? 0f : p.type == AnimatorControllerParameterType.Int ? p.intValue : p.floatValue) < c.threshold;
            }
        }

        // ---- layers and states ----

        /// <summary>The controller's layers (in their default states once the controller is new), else those played on.</summary>
        List<LayerState> Layers
        {
            get
            {
                if (m_Controller != null && layersOf != m_Controller)
                {
                    layersOf = m_Controller;
                    layers = new List<LayerState>();
                    foreach (AnimatorControllerLayer layer in m_Controller.layers)
                    {
                        LayerState state = new LayerState();
                        Enter(state, layer.defaultState, 0f);
                        layers.Add(state);
                    }
                }
                return layers;
            }
        }

        static void Enter(LayerState layer, AnimatorState state, float normalizedTime)
        {
            layer.state = state;
            layer.fullPathHash = state == null ? 0 : StringToHash(state.fullPath);
            layer.normalizedTime = normalizedTime;
            layer.transition = null;
            layer.entered = true;
        }

        /// <summary>Layer 0, and every layer a state has been played on; with a controller, its layers.</summary>
        public int layerCount
        {
            get { return Layers.Count; }
        }

        public string GetLayerName(int layerIndex)
        {
            if (layerIndex < 0 || layerIndex >= Layers.Count)
            {
                return null;
            }
            if (m_Controller != null)
            {
                return m_Controller.layers[layerIndex].name;
            }
            return layerIndex == 0 ? "Base Layer" : "Layer " + layerIndex;
        }

        LayerState Layer(int layerIndex, bool create)
        {
            List<LayerState> list = Layers;
            if (layerIndex < 0)
            {
                layerIndex = 0;
            }
            if (layerIndex >= list.Count)
            {
                if (!create || m_Controller != null)
                {
                    return null;
                }
                while (list.Count <= layerIndex)
                {
                    list.Add(new LayerState());
                }
            }
            return list[layerIndex];
        }

        public void Play(string stateName) { Play(stateName, -1, float.NegativeInfinity); }
        public void Play(string stateName, int layer) { Play(stateName, layer, float.NegativeInfinity); }

        /// <summary>
        /// Makes the state current at once. With a controller the state is found by its full path or
        /// by its name on the layer (any layer for -1); a state the controller lacks is not played.
        /// Without one, its full path is the name if it has a dot, else the layer's name + "." + the name.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime)
        {
            stateName = stateName ?? "";
            float time = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
            if (m_Controller != null)
            {
                int index;
                AnimatorState found = m_Controller.Find(stateName, layer, out index);
                if (found == null)
                {
                    Debug.LogWarning("Animator.GotoState: State could not be found: " + stateName + " (" + name + ")");
                    return;
                }
                Enter(Layers[index], found, time);
                return;
            }
            LayerState state = Layer(layer, true);
            int dot = stateName.LastIndexOf('.');
            string fullPath = dot >= 0 ? stateName : GetLayerName(layers.IndexOf(state)) + "." + stateName;
            state.fullPathHash = StringToHash(fullPath);
            state.normalizedTime = time;
        }

        public void Play(int stateNameHash) { Play(stateNameHash, -1, float.NegativeInfinity); }
        public void Play(int stateNameHash, int layer) { Play(stateNameHash, layer, float.NegativeInfinity); }

        /// <summary>By hash: a hash that came from StringToHash plays as its name does; any other hash becomes the state's hash.</summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            string name = NameOfHash(stateNameHash);
            if (name != null)
            {
                Play(name, layer, normalizedTime);
                return;
            }
            if (m_Controller != null)
            {
                Debug.LogWarning("Animator.GotoState: State could not be found: " + stateNameHash + " (" + this.name + ")");
                return;
            }
            LayerState state = Layer(layer, true);
            state.fullPathHash = stateNameHash;
            state.normalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
        }

        /// <summary>With a controller, blends to the state over the duration (in seconds); without one the state becomes current at once.</summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer)
        {
            int index = -1;
            AnimatorState found = m_Controller != null ? m_Controller.Find(stateName, layer, out index) : null;
            if (found == null || normalizedTransitionDuration <= 0f)
            {
                Play(stateName, layer, 0f);
                return;
            }
            LayerState state = Layers[index];
            state.transition = new AnimatorStateTransition { destinationState = found, duration = normalizedTransitionDuration };
            state.transitionTime = 0f;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            LayerState state = Layer(layerIndex, false);
            return state == null ? default(AnimatorStateInfo) : new AnimatorStateInfo(state.fullPathHash, state.normalizedTime, 0f);
        }

        /// <summary>The state a transition is blending to; none outside a transition.</summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            LayerState state = Layer(layerIndex, false);
            if (state == null || state.transition == null)
            {
                return default(AnimatorStateInfo);
            }
            return new AnimatorStateInfo(StringToHash(state.transition.destinationState.fullPath), 0f, 0f);
        }

        /// <summary>The transition in progress, known by "Source -> Destination"; none outside a transition.</summary>
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            LayerState state = Layer(layerIndex, false);
            if (state == null || state.transition == null)
            {
                return default(AnimatorTransitionInfo);
            }
            return new AnimatorTransitionInfo
            {
                fullPathHash = StringToHash((state.state == null ? "" : state.state.fullPath) + " -> " + state.transition.destinationState.fullPath),
                normalizedTime = state.transitionTime / state.transition.duration
            };
        }

        public bool IsInTransition(int layerIndex)
        {
            LayerState state = Layer(layerIndex, false);
            return state != null && state.transition != null;
        }

        /// <summary>No clips: empty.</summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            return new AnimatorClipInfo[0];
        }

        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex)
        {
            return new AnimatorClipInfo[0];
        }

        /// <summary>Plays the controllers of the active animators for one frame (the player loop calls it after Update).</summary>
        internal static void UpdateAll(float deltaTime)
        {
            Animator[] animators;
            lock (all)
            {
                all.RemoveAll(x => x.destroyed);
                animators = all.ToArray();
            }
            foreach (Animator animator in animators)
            {
                if (animator.m_Controller != null && animator.isActiveAndEnabled)
                {
                    animator.Step(deltaTime * animator.speed);
                }
            }
        }

        /// <summary>
        /// One frame of each layer: a transition in progress blends on (and ends in its destination);
        /// otherwise the state's time runs out (it has no clip; a state just entered is seen for one
        /// frame first), then the first transition
        /// from any state, else from the state, whose conditions hold and whose exit time has come
        /// is taken, using up its triggers.
        /// </summary>
        void Step(float deltaTime)
        {
            List<LayerState> list = Layers;
            for (int i = 0; i < list.Count; i++)
            {
                LayerState layer = list[i];
                if (layer.transition != null)
                {
                    layer.transitionTime += deltaTime;
                    if (layer.transitionTime >= layer.transition.duration)
                    {
                        Enter(layer, layer.transition.destinationState, 1f);
                    }
                    continue;
                }
                // A state entered since the last frame is seen for one frame before its time runs out.
                if (!layer.entered)
                {
                    layer.normalizedTime = 1f;
                }
                layer.entered = false;
                AnimatorControllerLayer source = m_Controller.layers[i];
                List<AnimatorStateTransition> candidates = new List<AnimatorStateTransition>(source.anyStateTransitions.FindAll(x => x.destinationState != layer.state));
                if (layer.state != null)
                {
                    candidates.AddRange(layer.state.transitions);
                }
                AnimatorStateTransition taken = candidates.Find(t => (!t.hasExitTime || layer.normalizedTime >= t.exitTime) && t.conditions.TrueForAll(Holds));
                if (taken == null)
                {
                    continue;
                }
                foreach (AnimatorCondition c in taken.conditions)
                {
                    AnimatorControllerParameter p = Find(StringToHash(c.parameter));
                    if (p != null && p.type == AnimatorControllerParameterType.Trigger)
                    {
                        p.boolValue = false;
                    }
                }
                if (taken.duration > 0f)
                {
                    layer.transition = taken;
                    layer.transitionTime = 0f;
                }
                else
                {
                    Enter(layer, taken.destinationState, 0f);
                }
            }
        }
    }

    [Serializable]
    public struct Keyframe
    {
        [SerializeField] float m_Time;
        [SerializeField] float m_Value;

        public float time { get { return m_Time; } set { m_Time = value; } }
        public float value { get { return m_Value; } set { m_Value = value; } }
    }

    /// <summary>A curve through its keys, evaluated by straight lines between them and held flat beyond the ends.</summary>
    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] Keyframe[] m_Curve;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        /// <summary>A copy of the keys, in time order.</summary>
        public Keyframe[] keys
        {
            get { return (Keyframe[])m_Curve.Clone(); }
            set
            {
                Keyframe[] sorted = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
                Array.Sort(sorted, (a, b) => a.time.CompareTo(b.time));
                m_Curve = sorted;
            }
        }

        public int length
        {
            get { return m_Curve.Length; }
        }

        public Keyframe this[int index]
        {
            get { return m_Curve[index]; }
        }

        public float Evaluate(float time)
        {
            Keyframe[] k = m_Curve;
            if (k.Length == 0)
            {
                return 0f;
            }
            if (time <= k[0].time)
            {
                return k[0].value;
            }
            for (int i = 1; i < k.Length; i++)
            {
                if (time <= k[i].time)
                {
                    float span = k[i].time - k[i - 1].time;
                    float t = span > 0f ? (time - k[i - 1].time) / span : 1f;
                    return k[i - 1].value + (k[i].value - k[i - 1].value) * t;
                }
            }
            return k[k.Length - 1].value;
        }
    }

    /// <summary>An event placed on an animation clip; the engine passes it to the named method.</summary>
    public sealed class AnimationEvent
    {
        internal AnimationEvent()
        {
            functionName = "";
            stringParameter = "";
        }

        public string functionName { get; set; }
        public string stringParameter { get; set; }
    }
}
