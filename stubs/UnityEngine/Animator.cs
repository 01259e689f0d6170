// Stand-in for the Unity engine's animator: a RuntimeAnimatorController is plain data (layers with
// their states, parameters) that the game's content fills; the Animator keeps, per layer, the
// current state, a cross-fade to a next state timed by Time.time, and the layer weight, plus the
// parameter values. No animation is sampled.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>A layer of a controller: its name, weight at start and state names (the first is the default state).</summary>
    public class AnimatorLayer
    {
        public string name;
        public float defaultWeight = 1f;
        public string[] states;
    }

    public class RuntimeAnimatorController : Object
    {
        public readonly List<AnimatorLayer> layers = new List<AnimatorLayer>();
        public readonly List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();

        public RuntimeAnimatorController AddLayer(string layerName, params string[] states)
        {
            layers.Add(new AnimatorLayer { name = layerName, states = states });
            return this;
        }
        public RuntimeAnimatorController AddParameter(string parameterName, AnimatorControllerParameterType type)
        {
            parameters.Add(new AnimatorControllerParameter { name = parameterName, type = type });
            return this;
        }
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash;
    }

    public struct AnimatorTransitionInfo
    {
        public float normalizedTime;
    }

    public class Animator : Behaviour
    {
        struct LayerState
        {
            public int current, next;
            public float weight, fadeStart, fadeDuration;
        }

        RuntimeAnimatorController controller;
        LayerState[] layerStates = new LayerState[0];
        float[] values = new float[0];

        /// <summary>Setting it puts every layer in its default state and every parameter at its default.</summary>
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                controller = value;
                List<AnimatorLayer> layers = value ? value.layers : new List<AnimatorLayer>();
                layerStates = layers.Select((l, i) => new LayerState
                {
                    current = l.states.Length > 0 ? StringToHash(l.states[0]) : 0,
                    weight = i == 0 ? 1f : l.defaultWeight,
                }).ToArray();
                values = value ? value.parameters.Select(p => p.type == AnimatorControllerParameterType.Float ? p.defaultFloat
                    : p.type == AnimatorControllerParameterType.Int ? p.defaultInt : p.defaultBool ? 1f : 0f).ToArray() : new float[0];
            }
        }

        /// <summary>FNV-1a of the name.</summary>
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }

        public int layerCount => layerStates.Length;
        public int GetLayerIndex(string layerName) => controller ? controller.layers.FindIndex(l => l.name == layerName) : -1;
        public float GetLayerWeight(int layerIndex) => layerStates[layerIndex].weight;
        public bool HasState(int layerIndex, int stateHash) =>
            controller && layerIndex >= 0 && layerIndex < layerStates.Length && controller.layers[layerIndex].states.Any(s => StringToHash(s) == stateHash);

        public AnimatorControllerParameter[] parameters => controller ? controller.parameters.ToArray() : new AnimatorControllerParameter[0];
        int Parameter(int hash) => controller ? controller.parameters.FindIndex(p => p.nameHash == hash) : -1;
        float Get(int hash) { int i = Parameter(hash); return i >= 0 ? values[i] : 0f; }
        void Set(int hash, float value) { int i = Parameter(hash); if (i >= 0) values[i] = value; }
        public float GetFloat(int id) => Get(id);
        public float GetFloat(string name) => Get(StringToHash(name));
        public void SetFloat(int id, float value) => Set(id, value);
        public void SetFloat(string name, float value) => Set(StringToHash(name), value);
        public bool GetBool(int id) => Get(id) != 0f;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetBool(int id, bool value) => Set(id, value ? 1f : 0f);
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public int GetInteger(int id) => (int)Get(id);
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public void SetInteger(int id, int value) => Set(id, value);
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);

        /// <summary>The layer if it has the state (any layer that has it for -1), else -1.</summary>
        int StateLayer(int stateHash, int layer)
        {
            for (int l = layer < 0 ? 0 : layer; l < (layer < 0 ? layerCount : layer + 1); l++)
                if (HasState(l, stateHash)) return l;
            return -1;
        }

        /// <summary>Makes the state current at once, ending any cross-fade; a layer of -1 means the first layer that has it.</summary>
        public void Play(int stateHash, int layer = -1)
        {
            layer = StateLayer(stateHash, layer);
            if (layer < 0) return;
            layerStates[layer].current = stateHash;
            layerStates[layer].next = 0;
        }
        public void Play(string stateName, int layer = -1) => Play(StringToHash(stateName), layer);
        public void Play(string stateName, string layerName) => Play(StringToHash(stateName), GetLayerIndex(layerName));

        /// <summary>Starts a cross-fade of the given length in seconds to the state.</summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1)
        {
            int hash = StringToHash(stateName);
            layer = StateLayer(hash, layer);
            if (layer < 0) return;
            if (fixedTransitionDuration <= 0f) { Play(hash, layer); return; }
            layerStates[layer].next = hash;
            layerStates[layer].fadeStart = Time.time;
            layerStates[layer].fadeDuration = fixedTransitionDuration;
        }

        /// <summary>Ends a finished cross-fade: its target becomes the current state.</summary>
        ref LayerState Settled(int layer)
        {
            ref LayerState s = ref layerStates[layer];
            if (s.next != 0 && Time.time >= s.fadeStart + s.fadeDuration) { s.current = s.next; s.next = 0; }
            return ref s;
        }
        public bool IsInTransition(int layerIndex) => Settled(layerIndex).next != 0;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { shortNameHash = Settled(layerIndex).current };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { shortNameHash = Settled(layerIndex).next };
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            LayerState s = Settled(layerIndex);
            return new AnimatorTransitionInfo { normalizedTime = s.next != 0 ? (Time.time - s.fadeStart) / s.fadeDuration : 0f };
        }
    }
}
