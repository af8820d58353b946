// Stand-in for the engine's animation: an Animator keeps the culling mode it is set to.
namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2,
    }

    public class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; }
    }
}
