// Stand-in for the Unity engine: the deterministic string hash behind Animator.StringToHash and Shader.PropertyToID.
using System.Text;

namespace UnityEngine.StandIn
{
    internal static class StableHash
    {
        /// <summary>
        /// FNV-1a over the UTF-8 bytes, folded to a positive non-zero int, so that ids are the same in every run
        /// (string.GetHashCode is randomised per process) and never collide with the -1 / 0 the game uses for "none".
        /// </summary>
        internal static int Of(string text)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(text ?? string.Empty))
            {
                hash ^= b;
                hash *= 16777619;
            }
            int folded = (int)(hash & 0x7FFFFFFF);
            return folded == 0 ? 1 : folded;
        }
    }
}
