// Stand-in for Unity's post-processing stack v2: layers, volumes, profiles and the effect settings the
// plug-ins set. Nothing is drawn: each keeps the values the code reads and writes.
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T>
    {
        public bool overrideState;
        public T value;
    }

    public sealed class FloatParameter : ParameterOverride<float>
    {
    }

    public sealed class IntParameter : ParameterOverride<int>
    {
    }

    public sealed class ColorParameter : ParameterOverride<Color>
    {
    }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public ColorParameter colorFilter = new ColorParameter { value = Color.white };
        public FloatParameter saturation = new FloatParameter();
        public FloatParameter postExposure = new FloatParameter();
    }

    public sealed class Vignette : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter smoothness = new FloatParameter { value = 0.2f };
        public FloatParameter roundness = new FloatParameter { value = 1f };
        public ColorParameter color = new ColorParameter { value = Color.black };
    }

    public sealed class MotionBlur : PostProcessEffectSettings
    {
        public FloatParameter shutterAngle = new FloatParameter { value = 270f };
        public IntParameter sampleCount = new IntParameter { value = 10 };
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public readonly List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            // Unity's post-processing stack throws when the profile already holds settings of that
            // type, but this stub adds a second one of the same type.
            T effect = CreateInstance<T>();
            settings.Add(effect);
            return effect;
        }
    }

    /// <summary>On a camera: blends the volumes whose layer is in volumeLayer.</summary>
    public partial class PostProcessLayer : MonoBehaviour
    {
        public LayerMask volumeLayer;
    }

    public partial class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority;
        public float weight = 1f;
        public PostProcessProfile sharedProfile;
        public PostProcessLayer targetLayer;
    }
}
