namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl.Conditions
{
    /// <summary>
    /// Packs what the battle's collision grid needs to know of an element that keeps it for its
    /// life: bits 0-7 hold the battle alliance, bit 8 is set for an element that blocks others,
    /// and bits 16-31 hold the radius in 1/256ths.
    /// </summary>
    public static class ProxyHolder
    {
        public static uint CreateConstantElementProxyInfo(int alliance, bool blocking, float radius)
        {
            uint info = (uint)alliance & 0xff;
            if (blocking)
                info |= 0x100;
            info |= ((uint)(radius * 256f) & 0xffff) << 16;
            return info;
        }
    }
}
