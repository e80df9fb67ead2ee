// Stand-in for the post-processing renderer effects (UnityEngine.PostProcessing), which are not
// rebuilt: the profile keeps the bloom and chromatic aberration settings that the game writes;
// nothing is rendered.
namespace UnityEngine.PostProcessing
{
    public class PostProcessingModel
    {
        public bool enabled { get; set; }
    }

    public class BloomModel : PostProcessingModel
    {
        public struct BloomSettings
        {
            public float intensity;
        }

        public struct Settings
        {
            public BloomSettings bloom;
        }

        public Settings settings { get; set; }
    }

    public class ChromaticAberrationModel : PostProcessingModel
    {
        public struct Settings
        {
            public float intensity;
        }

        public Settings settings { get; set; }
    }

    public class PostProcessingProfile : Object
    {
        public BloomModel bloom = new BloomModel();
        public ChromaticAberrationModel chromaticAberration = new ChromaticAberrationModel();
    }

    public class PostProcessingBehaviour : MonoBehaviour
    {
    }
}
