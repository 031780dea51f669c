// Stand-in for the Unity engine: sprites (data only; nothing is drawn).
namespace UnityEngine
{
    public class Sprite : Object
    {
    }
}
