// Stand-in for the Unity engine: the physics layer bit mask LayerMask and the layer name table.
namespace UnityEngine
{
    public struct LayerMask
    {
        private static readonly string[] names = new string[32];

        static LayerMask()
        {
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
        }

        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { m_Mask = mask };

        // Stand-in helper: the host names its layers here, as Unity's project settings do.
        public static void SetLayerName(int layer, string name)
        {
            if (layer >= 0 && layer < 32)
                names[layer] = string.IsNullOrEmpty(name) ? null : name;
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
                return -1;
            for (int i = 0; i < 32; i++)
                if (names[i] == layerName)
                    return i;
            return -1;
        }

        public override string ToString() => m_Mask.ToString();
    }
}
