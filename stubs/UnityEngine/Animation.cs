// Stand-in for the Unity engine: animation (Animator and its state and parameter types, animation
// clips, curves and events). Animation keeps its state and plays nothing: there is no controller,
// so parameters live in dictionaries, Play/CrossFade set the current state at once, and nothing
// is ever in transition.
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

    /// <summary>
    /// Keeps the parameters set on it and the state last played on each layer. With no controller,
    /// setting a parameter creates it (with the type of the setter), and triggers stay set until reset.
    /// </summary>
    public class Animator : Behaviour
    {
        sealed class LayerState
        {
            internal int fullPathHash;
            internal float normalizedTime;
        }

        static readonly Dictionary<int, string> hashNames = new Dictionary<int, string>();
        static readonly uint[] crcTable = MakeCrcTable();

        readonly List<AnimatorControllerParameter> parameterList = new List<AnimatorControllerParameter>();
        readonly Dictionary<int, AnimatorControllerParameter> parameterByHash = new Dictionary<int, AnimatorControllerParameter>();
        readonly List<LayerState> layers = new List<LayerState> { new LayerState() };

        public float speed { get; set; } = 1f;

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

        // ---- layers and states ----

        /// <summary>Layer 0, and every layer a state has been played on.</summary>
        public int layerCount
        {
            get { return layers.Count; }
        }

        public string GetLayerName(int layerIndex)
        {
            if (layerIndex < 0 || layerIndex >= layers.Count)
            {
                return null;
            }
            return layerIndex == 0 ? "Base Layer" : "Layer " + layerIndex;
        }

        LayerState Layer(int layerIndex, bool create)
        {
            if (layerIndex < 0)
            {
                layerIndex = 0;
            }
            if (layerIndex >= layers.Count)
            {
                if (!create)
                {
                    return null;
                }
                while (layers.Count <= layerIndex)
                {
                    layers.Add(new LayerState());
                }
            }
            return layers[layerIndex];
        }

        public void Play(string stateName) { Play(stateName, -1, float.NegativeInfinity); }
        public void Play(string stateName, int layer) { Play(stateName, layer, float.NegativeInfinity); }

        /// <summary>Makes the state current at once; its full path is the name if it has a dot, else the layer's name + "." + the name.</summary>
        public void Play(string stateName, int layer, float normalizedTime)
        {
            stateName = stateName ?? "";
            LayerState state = Layer(layer, true);
            int dot = stateName.LastIndexOf('.');
            string fullPath = dot >= 0 ? stateName : GetLayerName(layers.IndexOf(state)) + "." + stateName;
            state.fullPathHash = StringToHash(fullPath);
            state.normalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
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
            LayerState state = Layer(layer, true);
            state.fullPathHash = stateNameHash;
            state.normalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
        }

        /// <summary>There is no blending: the state becomes current at once.</summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer)
        {
            Play(stateName, layer, 0f);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            LayerState state = Layer(layerIndex, false);
            return state == null ? default(AnimatorStateInfo) : new AnimatorStateInfo(state.fullPathHash, state.normalizedTime, 0f);
        }

        /// <summary>Nothing is ever in transition, so there is no next state.</summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            return default(AnimatorStateInfo);
        }

        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            return default(AnimatorTransitionInfo);
        }

        public bool IsInTransition(int layerIndex)
        {
            return false;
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
    }

    public struct Keyframe
    {
        float m_Time;
        float m_Value;

        public float time { get { return m_Time; } set { m_Time = value; } }
        public float value { get { return m_Value; } set { m_Value = value; } }
    }

    /// <summary>A curve through its keys, evaluated by straight lines between them and held flat beyond the ends.</summary>
    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] Keyframe[] m_Curve;

        internal AnimationCurve()
        {
            m_Curve = new Keyframe[0];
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
